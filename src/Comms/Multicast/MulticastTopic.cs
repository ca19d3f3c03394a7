/*
 * Holds the multicast settings for one topic: topic name, partition label, group address, and
 * enabled and reliable flags, each as a plain read/write property with no validation.
 */
namespace IBM.XMS.Comms.Multicast
{
  public class MulticastTopic
  {

    private string topic;
    private string partitionLabel;
    private string groupAddress;
    private bool enabled;
    private bool reliable;

    /// <summary>
    /// Every field starts at its default: null strings and false flags.
    /// </summary>
    public MulticastTopic()
    {
    }

    public string Topic
    {
      get { return this.topic; }
      set { this.topic = value; }
    }

    public string PartitionLabel
    {
      get { return this.partitionLabel; }
      set { this.partitionLabel = value; }
    }

    public string GroupAddress
    {
      get { return this.groupAddress; }
      set { this.groupAddress = value; }
    }

    public bool Enabled
    {
      get { return this.enabled; }
      set { this.enabled = value; }
    }

    public bool Reliable
    {
      get { return this.reliable; }
      set { this.reliable = value; }
    }

  }
}
