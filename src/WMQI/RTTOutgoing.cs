using System;
using IBM.XMS.Core;
using IBM.XMS.Util;
using IBM.XMS.Formats.MFP.WMQI;

namespace IBM.XMS.WMQI
{
  /// <summary>
  /// Builds the protocol requests for a client connection and sends them over it. The request
  /// methods block until the reply arrives.
  /// </summary>
  internal class RTTOutgoing
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(RTTOutgoing), "XmsWmqi", "IBM.XMS.CWSWIMessages");
    private static readonly NLSHelper nls = tc.NLSHelper;

    private ClientConnectionImpl connection;
    private WmqiMessageFactory messageFactory = WmqiMessageFactory.Instance;
    private MinimalMatchMaker match;
    private IWmqiNotUnderstoodMessage notUnderstood;
    private IWmqiPingReply pingReply;

    internal RTTOutgoing(ClientConnectionImpl connection, MinimalMatchMaker match)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "RTTOutgoing");

      this.connection = connection;

      this.match = match;

      // The not-understood and ping-reply messages are built once here and re-encoded on every
      // send, so they carry no per-call fields.
      notUnderstood = messageFactory.CreateNotUnderstoodMessage();
      notUnderstood.Version = 65538;

      pingReply = messageFactory.CreatePingReply();

      if (tc.EntryEnabled) Tr.Exit(tc, "RTTOutgoing");
    }

    /// <summary>
    ///  Send the StartDelivery message, wait for confirmation
    /// </summary>
    public void StartDelivery()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "StartDelivery");

      IWmqiStartDeliveryRequest startDeliveryReq = messageFactory.CreateStartDeliveryRequest();

      // A fresh tracking number ties the reply to this request. WaitFor blocks until the reply
      // with the same number comes back.
      int myTrack = connection.GetTrackingNumber();
      startDeliveryReq.Track = myTrack;

      connection.Send(startDeliveryReq.Encode(connection));
      connection.WaitFor(myTrack);

      if (tc.EntryEnabled) Tr.Exit(tc, "StartDelivery");
    }

    /// <summary>
    ///  Send the Feature Exchange Message, wait for confirmation
    /// </summary>
    public void QueryMulticastFeature()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "QueryMulticastFeature");

      IWmqiFeatureExchangeMessage featureExchangeMessage = messageFactory.CreateFeatureExchangeMessage();
      featureExchangeMessage.Query = true;
      // A query row holds the feature name with empty parameter and value columns.
      featureExchangeMessage.Features.AddRow(new object[]{"MULTICAST", "", ""});

      connection.Send(featureExchangeMessage.Encode(connection));
      // Waits on the feature name, not a tracking number, because this request carries no track.
      connection.WaitForFeature("MULTICAST");

      if (tc.EntryEnabled) Tr.Exit(tc, "QueryMulticastFeature");
    }

    /// <summary>
    ///  Send the Disconnect message, wait for delivery confirmation
    /// </summary>
    public void Disconnect()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Disconnect");

      IWmqiDisconnectRequest disconnectReq = messageFactory.CreateDisconnectRequest();

      int myTrack = connection.GetTrackingNumber();
      disconnectReq.Track = myTrack;

      connection.Send(disconnectReq.Encode(connection));
      connection.WaitFor(myTrack);

      if (tc.EntryEnabled) Tr.Exit(tc, "Disconnect");
    }


    /// <summary>
    ///  Send a subscribe request, wait for the confirmation,
    ///  takes a subscription param object reference and populates
    ///  it with all the welcome messsage details
    /// </summary>
    public int Subscribe(int track, SubscriptionInfo subInfo, bool multicastEnabled, bool reliableMulticast)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Subscribe");

      //build up the request
      IWmqiSubscribeRequest subscribeReq = messageFactory.CreateSubscribeRequest();

      subscribeReq.Subject = subInfo.topic;
      subscribeReq.Query = subInfo.selector;
      subscribeReq.SubscriptionMode = (int)subInfo.subMode;

      //register the match target
      try
      {
        // The match target is registered before the request goes out. Every failure path below
        // removes it again, so only a confirmed subscription stays in the match table.
        match.AddMatchTarget(subInfo.topic, subInfo.selector, subInfo);
      }
      catch (SIException e)
      {
        match.RemoveSubscription(subInfo);
        throw e;
      }

      // ReliableMulticast is set only when multicast is requested, so the reliability flag is
      // ignored otherwise.
      if (multicastEnabled)
      {
        subscribeReq.MulticastEnabled = true;
        subscribeReq.ReliableMulticast = reliableMulticast;
      }
      else
      {
        subscribeReq.MulticastEnabled = false;
        //subscribeReq.ReliableMulticast not specified
      }

      subscribeReq.DurableSubName = subInfo.appName;

      subscribeReq.Track = track;

      connection.Send(subscribeReq.Encode(connection));
      int rc = connection.WaitFor(track);

      // A negative return code is cast straight to RTTErrorCode. Codes without a case below
      // surface as a generic SIException that carries the raw number.
      if (rc < 0)
      {
        //something went wrong remove the subscription from the match table
        match.RemoveSubscription(subInfo);

        //map the rtt error code to an XMS one
        RTTErrorCode rttErrorCode = (RTTErrorCode)rc;

        switch (rttErrorCode)
        {
          case RTTErrorCode.ErrorInvalidSubjectSyntax:
            throw new SIDiscriminatorSyntaxException(
              nls.FormatResString("TOPIC_INVALID_CWSWI0101", subInfo.topic));

          case RTTErrorCode.ErrorInvalidQuerySyntax:
            throw new SISelectorSyntaxException(
              nls.FormatResString("SELECTOR_INVALID_CWSWI0100", subInfo.selector));

          case RTTErrorCode.ErrorIllegalState:
            throw new SINotPossibleInCurrentStateException();

          case RTTErrorCode.ErrorSubscribeNotAuthorized:
            throw new SIAuthenticationException();

          case RTTErrorCode.ErrorNoDurableSubs:
            throw new SIDurableSubscriptionNotFoundException();

          case RTTErrorCode.ErrorConnectionDropped:
            throw new SIConnectionDroppedException();

          default:
            throw new SIException(
              nls.FormatResString("SUBSCRIBE_FAILED_CWSWI0102", rc));
        }
      }
      else
      {
        //If the app asked for multicast, check that server supplied multicast
        if (multicastEnabled && !subInfo.multicastEnabled)
        {
          //Remove the subscription from the match table
          match.RemoveSubscription(subInfo);
          throw new SIException(
              nls.FormatResString("SUBSCRIBE_FAILED_CWSWI0103", subInfo.topic));
        }

        //If the app asked for reliable multicast, check that the server supplied it
        if (reliableMulticast && !subInfo.multicastReliable)
        {
          //Remove the subscription from the match table
          match.RemoveSubscription(subInfo);
          throw new SIException(
              nls.FormatResString("SUBSCRIBE_FAILED_CWSWI0104", subInfo.topic));
        }

        //If the app asked for non reliable multicast, but the server supplied reliable
        //Remember - multicastReliable in the subInfo is only valid if multicastEnabled
        //is also true
        if (!reliableMulticast && subInfo.multicastReliable)
        {
          //Remove the subscription from the match table
          match.RemoveSubscription(subInfo);
          throw new SIException(
              nls.FormatResString("SUBSCRIBE_FAILED_CWSWI0105", subInfo.topic));
        }


        if (tc.EntryEnabled) Tr.Exit(tc, "Subscribe");

        //the return code is the subid
        return rc;
      }
    }

    /// <summary>
    ///  Build the free window advertisement
    /// </summary>
    public void SendFreeWindowAdvertisement(long start, long numAvail)
    {
      IWmqiFreeWindowAdvertisementMessage freeWindowMsg = messageFactory.CreateFreeWindowAdvertisementMessage();
      freeWindowMsg.Start = start;
      freeWindowMsg.NumAvail = numAvail;
    }

    /// <summary>
    ///  Send the not understood
    /// </summary>
    public void SendNotUnderstood()
    {
      connection.Send(notUnderstood.Encode(connection));
    }

    /// <summary>
    ///  Send the ping reply
    /// </summary>
    public void SendPingReply()
    {
      connection.Send(pingReply.Encode(connection));
    }

    /// <summary>
    ///  Send a message
    /// </summary>
    public void Send(IWmqiMessage message)
    {
      connection.Send(message.Encode(connection));
    }
  }
}
