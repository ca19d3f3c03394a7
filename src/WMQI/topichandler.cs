/*
 * Checks topic strings, turns wildcard patterns into rows of levels, and matches topics against
 * those rows. A wildcard counts only when it fills a whole level, bounded by separators or the
 * ends of the string. ParsePattern cuts the pattern at its match-many wildcard into a row before
 * it and a row after it. TopicMatch consumes the topic from the front with the first row, then
 * from the back with the second row. ParsePattern and MakeRow split on '/', whatever separator
 * TopicMatch is given.
 */
using System;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// checks the syntax of topic strings, parses wildcard patterns
	/// and matches topics against parsed patterns
	/// </summary>
	public sealed class TopicHandler
	{
		/// <summary>
		/// marker placed in a parsed pattern row for a match-one wildcard
		/// </summary>
		public static readonly object MATCHONE = new object();

		/// <summary>
		/// checks the topic for invalid separators and wildcards
		/// </summary>
		/// <returns> true if the topic holds a wildcard </returns>
		public static bool CheckTopicSyntax(string topic, char separator, char matchOne, char matchMany)
		{
			bool hasWildcard = false;
			if (topic == null)
			{
				throw new System.ArgumentException();
			}
			// A topic may not start with a separator, and two separators in a row would mean an
			// empty level.
			if (topic[0] == separator)
			{
				throw new System.ArgumentException();
			}
			if (topic.IndexOf(separator.ToString() + separator.ToString()) > -1)
			{
				throw new System.ArgumentException();
			}
			if (FindFirstMatchOneWildcard(topic, matchOne, separator) > -1)
			{
				hasWildcard = true;
			}
			int firstMany = FindFirstMatchManyWildcard(topic, matchMany, separator);
			if (firstMany > -1)
			{
				// only one match-many wildcard is allowed
				if (FindLastMatchManyWildcard(topic, matchMany, separator) > firstMany)
				{
					throw new System.ArgumentException();
				}
				hasWildcard = true;
			}
			return hasWildcard;
		}

		private static int FindFirstMatchManyWildcard(string topic, char matchMany, char separator)
		{
			return FindFirstMatchManyWildcard(topic, matchMany, separator, 0);
		}

		private static int FindFirstMatchManyWildcard(string topic, char matchMany, char separator, int startpos)
		{
			int found = -1;
			int length = topic.Length;
			// startpos lets ParsePattern resume scanning after an earlier match-many level.
			if (topic == null || length == 0 || startpos >= length)
			{
				return -1;
			}
			if (length == 1)
			{
				if (topic[0] == matchMany)
				{
					return 0;
				}
				return -1;
			}
			if (topic[startpos] == matchMany && topic[startpos + 1] == separator)
			{
				return startpos;
			}
			// A match found inside the string sits between two separators, so one is added to skip
			// the leading separator.
			found = topic.IndexOf(separator.ToString() + matchMany.ToString() + separator.ToString(), startpos);
			if (found != -1)
			{
				return found + 1;
			}
			if (topic[length - 2] == separator && topic[length - 1] == matchMany)
			{
				return length - 1;
			}
			return found;
		}

		private static int FindFirstMatchOneWildcard(string topic, char matchOne, char separator, int startpos, int endpos)
		{
			// Searches only the slice [startpos, endpos), then shifts the slice index back to a
			// position in the full string.
			int found = FindFirstMatchOneWildcard(topic.Substring(startpos, endpos - startpos), matchOne, separator);
			if (found == -1)
			{
				return -1;
			}
			return found + startpos;
		}

		private static int FindFirstMatchOneWildcard(string topic, char matchOne, char separator)
		{
			int found = -1;
			int length = topic.Length;
			if (topic == null || length == 0)
			{
				return -1;
			}
			if (length == 1)
			{
				if (topic[0] == matchOne)
				{
					return 0;
				}
				return -1;
			}
			if (topic[0] == matchOne && topic[1] == separator)
			{
				return 0;
			}
			found = topic.IndexOf(separator.ToString() + matchOne.ToString() + separator.ToString());
			if (found != -1)
			{
				return found + 1;
			}
			if (topic[length - 2] == separator && topic[length - 1] == matchOne)
			{
				return length - 1;
			}
			return found;
		}

		private static int FindLastMatchManyWildcard(string topic, char matchMany, char separator)
		{
			int found = -1;
			int length = topic.Length;
			if (topic == null || length == 0)
			{
				return -1;
			}
			if (length == 1)
			{
				if (topic[0] == matchMany)
				{
					return 0;
				}
				return -1;
			}
			if (topic[length - 2] == separator && topic[length - 1] == matchMany)
			{
				return length - 1;
			}
			// Scanning from the end lets CheckTopicSyntax compare first and last positions; the
			// pattern's inner index plus one skips its leading separator.
			found = topic.LastIndexOf(separator.ToString() + matchMany.ToString() + separator.ToString());
			if (found != -1)
			{
				return found + 1;
			}
			if (topic[0] == matchMany && topic[1] == separator)
			{
				return 0;
			}
			return found;
		}

		/// <summary>
		/// matches a topic against a pattern parsed by <code>ParsePattern</code>
		/// </summary>
		public static bool TopicMatch(object[][] pattern, string topic, char separator)
		{
			// A parsed pattern has either one row (no match-many) or two rows (the levels before
			// and after the match-many).
			if (pattern.Length < 1 || pattern.Length > 2)
			{
				return false;
			}
			string residue = TopicMatchForward(pattern[0], topic, separator);
			if (residue == null)
			{
				return false;
			}
			if (pattern.Length == 1)
			{
				// An empty single row comes from the pattern "#" alone, which matches any topic.
				if (pattern[0].Length == 0)
				{
					return true;
				}
				// With no match-many, the whole topic must be used up; for row [a, MATCHONE],
				// "a/b" leaves "" and matches, while "a/b/c" leaves "c" and fails.
				return residue.Length == 0;
			}
			// With pattern "a/+/b/#" parsed to [[a, MATCHONE, b], []], topic "a/x/b/c/d" leaves
			// residue "c/d", which the empty second row accepts.
			return TopicMatchBackward(pattern[1], residue, separator);
		}

		private static string TopicMatchForward(object[] pattern, string topic, char separator)
		{
			for (int i = 0; i < pattern.Length; i++)
			{
				// MATCHONE is compared by reference, so no string level can be taken for the
				// marker.
				if (pattern[i] == MATCHONE)
				{
					if (topic.Length == 0)
					{
						return null;
					}
					topic = StripLeft(topic, separator);
				}
				else
				{
					string level = (string) pattern[i];
					if (!topic.StartsWith(level))
					{
						return null;
					}
					// The level must end at a separator or at the end of the topic, so level "a"
					// does not match topic "ab".
					if (topic.Length > level.Length && topic[level.Length] != separator)
					{
						return null;
					}
					// Drops the level and its separator; if nothing remains after the separator,
					// the topic becomes empty.
					if (topic.Length > level.Length + 1)
					{
						topic = topic.Substring(level.Length + 1);
					}
					else
					{
						topic = "";
					}
				}
			}
			return topic;
		}

		private static bool TopicMatchBackward(object[] pattern, string residue, char separator)
		{
			for (int i = pattern.Length - 1; i >= 0; i--)
			{
				if (pattern[i] == MATCHONE)
				{
					if (residue.Length == 0)
					{
						return false;
					}
					residue = StripRight(residue, separator);
				}
				else
				{
					string level = (string) pattern[i];
					if (!residue.EndsWith(level))
					{
						return false;
					}
					// Mirrors the forward check: the level must begin just after a separator or at
					// the start of the residue.
					if (residue.Length > level.Length && residue[residue.Length - level.Length - 1] != separator)
					{
						return false;
					}
					if (residue.Length > level.Length + 1)
					{
						residue = residue.Substring(0, residue.Length - level.Length - 1);
					}
					else
					{
						residue = "";
					}
				}
			}
			return true;
		}

		private static string StripLeft(string topic, char separator)
		{
			int pos = topic.IndexOf(separator);
			if (pos == -1)
			{
				// With no separator left, the topic is a single level, so removing it leaves
				// nothing.
				return "";
			}
			return topic.Substring(pos + 1);
		}

		private static string StripRight(string topic, char separator)
		{
			int pos = topic.LastIndexOf(separator);
			if (pos == -1)
			{
				return "";
			}
			return topic.Substring(0, pos);
		}

		/// <summary>
		/// splits a wildcard pattern into rows of topic levels and match-one markers
		/// </summary>
		public static object[][] ParsePattern(string pattern, char matchOne, char matchMany)
		{
			int pos = 0;
			int length = pattern.Length;
			System.Collections.ArrayList rows = new System.Collections.ArrayList();
			System.Collections.ArrayList row = new System.Collections.ArrayList();
			while (pos < length)
			{
				int manyPos = FindFirstMatchManyWildcard(pattern, matchMany, '/', pos);
				if (manyPos == -1)
				{
					MakeRow(row, pattern, matchOne, pos, length);
					pos = length;
				}
				else
				{
					// A match-many at the scan start has no levels before it, so the current row
					// stays empty.
					if (manyPos == pos)
					{
						row.Clear();
					}
					else
					{
						MakeRow(row, pattern, matchOne, pos, manyPos - 1);
						// When the match-many is the final level, the prefix row is stored and
						// cleared, so the row added below becomes the empty trailing row.
						if (manyPos == length - 1 || manyPos == length - 2)
						{
							rows.Add(row.ToArray());
							row.Clear();
						}
					}
					// Skips the match-many character and the separator after it.
					pos = manyPos + 2;
				}
				rows.Add(row.ToArray());
			}
			object[][] result = new object[rows.Count][];
			for (int i = 0; i < rows.Count; i++)
			{
				result[i] = (object[]) rows[i];
			}
			return result;
		}

		private static void MakeRow(System.Collections.ArrayList row, string topic, char matchOne, int startpos, int endpos)
		{
			int pos = startpos;
			row.Clear();
			while (pos < endpos)
			{
				// For "a/+/b" this finds index 2, so "a" and MATCHONE are added and scanning
				// resumes at "b".
				int onePos = FindFirstMatchOneWildcard(topic, matchOne, '/', pos, endpos);
				if (onePos == -1)
				{
					row.Add(topic.Substring(pos, endpos - pos));
					pos = endpos;
				}
				else
				{
					if (onePos == pos)
					{
						row.Add(MATCHONE);
					}
					else
					{
						// The length stops one short of onePos to leave out the separator before
						// the wildcard.
						row.Add(topic.Substring(pos, onePos - 1 - pos));
						row.Add(MATCHONE);
					}
					pos = onePos + 2;
				}
			}
		}
	}
}
