/*
 * Defines a protobuf message that carries an optional ControlContext plus at most one of 22
 * payloads held in a single oneof slot, and converts it to and from the protobuf wire format. The
 * oneof is stored as one object field paired with a case enum, and every payload property reads
 * and writes that pair, so setting one member replaces whichever was set before. Writing goes from
 * WriteTo to InternalWriteTo, and CalculateSize predicts the same byte count. Parsing goes from
 * Parser or MergeFrom(CodedInputStream) to InternalMergeFrom, which sends each tag to a payload,
 * to ControlContext or to the unknown-field set.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ALRALOR.Shared.Proto {
#region Messages
/// <summary>
/// The debugger shows the JSON text from ToString instead of the type name. The class is sealed,
/// and it implements IBufferMessage so the protobuf streams can call the ref-struct write and parse
/// paths InternalWriteTo and InternalMergeFrom directly.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class ClientMessageProto : pb::IMessage<ClientMessageProto>
    , pb::IBufferMessage
{
  /// <summary>
  /// The factory lambda gives the shared parser a fresh, empty instance for every parse, so parsed
  /// messages never share state with each other or with an earlier parse.
  /// </summary>
  private static readonly pb::MessageParser<ClientMessageProto> _parser = new pb::MessageParser<ClientMessageProto>(() => new ClientMessageProto());
  /// <summary>
  /// Holds any field whose tag InternalMergeFrom does not recognise. It stays null until the first
  /// such field arrives. InternalWriteTo writes it back after the known fields, so data from a
  /// newer schema survives a parse and write round trip.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;

  /// <summary>
  /// Entry point for decoding bytes into a new ClientMessageProto. Each call builds a new message
  /// from the factory above and fills it through InternalMergeFrom.
  /// </summary>
  public static pb::MessageParser<ClientMessageProto> Parser { get { return _parser; } }

  public static pbr::MessageDescriptor Descriptor {
    // Picks this message's descriptor by position, taking entry 26, the twenty-seventh message
    // type, from the file descriptor in EcsReflection. If message definitions are reordered there,
    // this index points at a different message, so it must change with them.
    get { return global::ALRALOR.Shared.Proto.EcsReflection.Descriptor.MessageTypes[26]; }
  }

  /// <summary>
  /// Explicit interface form of the same descriptor, so code that holds only an IMessage reaches
  /// the static value above.
  /// </summary>
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  /// <summary>
  /// A new message starts with no ControlContext, no unknown fields and MessageCase None, so every
  /// payload getter returns null.
  /// </summary>
  public ClientMessageProto() {
  }

  /// <summary>
  /// Copy constructor behind Clone. It reads only the active oneof member, so a source with
  /// MessageCase None leaves the copy's slot empty as well.
  /// </summary>
  public ClientMessageProto(ClientMessageProto other) : this() {
    // A null ControlContext stays null. Otherwise the copy holds the result of the sub-message's
    // Clone call, not the source's own reference.
    controlContext_ = other.controlContext_ != null ? other.controlContext_.Clone() : null;
    // Only the case named by other.MessageCase is visited, so at most one payload is cloned.
    // Assigning through the property also sets this copy's case to match the source.
    switch (other.MessageCase) {
      case MessageOneofCase.ConnectionRequest:
        ConnectionRequest = other.ConnectionRequest.Clone();
        break;
      case MessageOneofCase.PlayerInput:
        PlayerInput = other.PlayerInput.Clone();
        break;
      case MessageOneofCase.RestartGame:
        RestartGame = other.RestartGame.Clone();
        break;
      case MessageOneofCase.Ack:
        Ack = other.Ack.Clone();
        break;
      case MessageOneofCase.AcceptContract:
        AcceptContract = other.AcceptContract.Clone();
        break;
      case MessageOneofCase.AbandonContract:
        AbandonContract = other.AbandonContract.Clone();
        break;
      case MessageOneofCase.DeliverContract:
        DeliverContract = other.DeliverContract.Clone();
        break;
      case MessageOneofCase.DockRequest:
        DockRequest = other.DockRequest.Clone();
        break;
      case MessageOneofCase.UndockRequest:
        UndockRequest = other.UndockRequest.Clone();
        break;
      case MessageOneofCase.SetCurrentProject:
        SetCurrentProject = other.SetCurrentProject.Clone();
        break;
      case MessageOneofCase.ContributeToProject:
        ContributeToProject = other.ContributeToProject.Clone();
        break;
      case MessageOneofCase.LaunchProject:
        LaunchProject = other.LaunchProject.Clone();
        break;
      case MessageOneofCase.GatePreviewAck:
        GatePreviewAck = other.GatePreviewAck.Clone();
        break;
      case MessageOneofCase.SelectTarget:
        SelectTarget = other.SelectTarget.Clone();
        break;
      case MessageOneofCase.InspectObject:
        InspectObject = other.InspectObject.Clone();
        break;
      case MessageOneofCase.FleetSwitch:
        FleetSwitch = other.FleetSwitch.Clone();
        break;
      case MessageOneofCase.CloseContract:
        CloseContract = other.CloseContract.Clone();
        break;
      case MessageOneofCase.ShipServiceQuoteRequest:
        ShipServiceQuoteRequest = other.ShipServiceQuoteRequest.Clone();
        break;
      case MessageOneofCase.ShipServiceConfirm:
        ShipServiceConfirm = other.ShipServiceConfirm.Clone();
        break;
      case MessageOneofCase.FleetInsuranceRequest:
        FleetInsuranceRequest = other.FleetInsuranceRequest.Clone();
        break;
      case MessageOneofCase.FleetSkyPrepare:
        FleetSkyPrepare = other.FleetSkyPrepare.Clone();
        break;
      case MessageOneofCase.F2RestartIntent:
        F2RestartIntent = other.F2RestartIntent.Clone();
        break;
    }

    // The unknown fields are copied too, so a cloned message writes the same unrecognised data as
    // the original.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  /// <summary>
  /// Returns a new instance built by the copy constructor. Later changes to the returned message's
  /// own fields do not affect this one.
  /// </summary>
  public ClientMessageProto Clone() {
    return new ClientMessageProto(this);
  }

  /// <summary>Field number for the "ControlContext" field.</summary>
  public const int ControlContextFieldNumber = 100;
  /// <summary>
  /// Storage for field 100. It sits outside the oneof, so it can be present together with any
  /// payload, or with none.
  /// </summary>
  private global::ALRALOR.Shared.Proto.ControlContextProto controlContext_;
  /// <summary>
  /// A null value means the field is absent, and InternalWriteTo and CalculateSize then skip it.
  /// The setter stores the reference as given, so the caller and the message share the same
  /// instance.
  /// </summary>
  public global::ALRALOR.Shared.Proto.ControlContextProto ControlContext {
    get { return controlContext_; }
    set {
      controlContext_ = value;
    }
  }

  /// <summary>Field number for the "ConnectionRequest" field.</summary>
  public const int ConnectionRequestFieldNumber = 1;
  /// <summary>
  /// Every oneof property from here on follows the same pattern. The getter returns message_ cast
  /// to the member type only while messageCase_ names this member, and otherwise returns null. The
  /// setter stores the value in message_ and sets the case to this member, or to None when the
  /// value is null.
  /// </summary>
  public global::ALRALOR.Shared.Proto.ConnectionRequestProto ConnectionRequest {
    // The cast is valid only because the case check runs first. message_ can hold any of the 22
    // payload types, and the case field is the only record of which one it is.
    get { return messageCase_ == MessageOneofCase.ConnectionRequest ? (global::ALRALOR.Shared.Proto.ConnectionRequestProto) message_ : null; }
    set {
      // Assigning any value overwrites the shared slot, which drops whatever member was set
      // before. Example: with Ack set, assigning ConnectionRequest makes Ack return null.
      message_ = value;
      // Assigning null clears the whole oneof, even if this member was not the active one.
      // Example: with Ack active, ConnectionRequest = null sets the case to None and Ack then
      // returns null as well.
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.ConnectionRequest;
    }
  }

  /// <summary>Field number for the "PlayerInput" field.</summary>
  public const int PlayerInputFieldNumber = 2;
  public global::ALRALOR.Shared.Proto.PlayerInputProto PlayerInput {
    get { return messageCase_ == MessageOneofCase.PlayerInput ? (global::ALRALOR.Shared.Proto.PlayerInputProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.PlayerInput;
    }
  }

  /// <summary>Field number for the "RestartGame" field.</summary>
  public const int RestartGameFieldNumber = 3;
  public global::ALRALOR.Shared.Proto.RestartGameProto RestartGame {
    get { return messageCase_ == MessageOneofCase.RestartGame ? (global::ALRALOR.Shared.Proto.RestartGameProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.RestartGame;
    }
  }

  /// <summary>Field number for the "Ack" field.</summary>
  public const int AckFieldNumber = 4;
  public global::ALRALOR.Shared.Proto.ClientAckProto Ack {
    get { return messageCase_ == MessageOneofCase.Ack ? (global::ALRALOR.Shared.Proto.ClientAckProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.Ack;
    }
  }

  /// <summary>Field number for the "AcceptContract" field.</summary>
  public const int AcceptContractFieldNumber = 5;
  public global::ALRALOR.Shared.Proto.AcceptContractRequestProto AcceptContract {
    get { return messageCase_ == MessageOneofCase.AcceptContract ? (global::ALRALOR.Shared.Proto.AcceptContractRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.AcceptContract;
    }
  }

  /// <summary>Field number for the "AbandonContract" field.</summary>
  public const int AbandonContractFieldNumber = 6;
  public global::ALRALOR.Shared.Proto.AbandonContractRequestProto AbandonContract {
    get { return messageCase_ == MessageOneofCase.AbandonContract ? (global::ALRALOR.Shared.Proto.AbandonContractRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.AbandonContract;
    }
  }

  /// <summary>Field number for the "DeliverContract" field.</summary>
  public const int DeliverContractFieldNumber = 7;
  public global::ALRALOR.Shared.Proto.DeliverContractRequestProto DeliverContract {
    get { return messageCase_ == MessageOneofCase.DeliverContract ? (global::ALRALOR.Shared.Proto.DeliverContractRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.DeliverContract;
    }
  }

  /// <summary>Field number for the "DockRequest" field.</summary>
  public const int DockRequestFieldNumber = 8;
  public global::ALRALOR.Shared.Proto.DockRequestProto DockRequest {
    get { return messageCase_ == MessageOneofCase.DockRequest ? (global::ALRALOR.Shared.Proto.DockRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.DockRequest;
    }
  }

  /// <summary>Field number for the "UndockRequest" field.</summary>
  public const int UndockRequestFieldNumber = 9;
  public global::ALRALOR.Shared.Proto.UndockRequestProto UndockRequest {
    get { return messageCase_ == MessageOneofCase.UndockRequest ? (global::ALRALOR.Shared.Proto.UndockRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.UndockRequest;
    }
  }

  /// <summary>Field number for the "SetCurrentProject" field.</summary>
  public const int SetCurrentProjectFieldNumber = 10;
  public global::ALRALOR.Shared.Proto.SetCurrentProjectRequestProto SetCurrentProject {
    get { return messageCase_ == MessageOneofCase.SetCurrentProject ? (global::ALRALOR.Shared.Proto.SetCurrentProjectRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.SetCurrentProject;
    }
  }

  /// <summary>Field number for the "ContributeToProject" field.</summary>
  public const int ContributeToProjectFieldNumber = 11;
  public global::ALRALOR.Shared.Proto.ContributeToProjectRequestProto ContributeToProject {
    get { return messageCase_ == MessageOneofCase.ContributeToProject ? (global::ALRALOR.Shared.Proto.ContributeToProjectRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.ContributeToProject;
    }
  }

  /// <summary>Field number for the "LaunchProject" field.</summary>
  public const int LaunchProjectFieldNumber = 12;
  public global::ALRALOR.Shared.Proto.LaunchProjectRequestProto LaunchProject {
    get { return messageCase_ == MessageOneofCase.LaunchProject ? (global::ALRALOR.Shared.Proto.LaunchProjectRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.LaunchProject;
    }
  }

  /// <summary>Field number for the "GatePreviewAck" field.</summary>
  public const int GatePreviewAckFieldNumber = 13;
  public global::ALRALOR.Shared.Proto.GatePreviewAcknowledgeProto GatePreviewAck {
    get { return messageCase_ == MessageOneofCase.GatePreviewAck ? (global::ALRALOR.Shared.Proto.GatePreviewAcknowledgeProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.GatePreviewAck;
    }
  }

  /// <summary>Field number for the "SelectTarget" field.</summary>
  public const int SelectTargetFieldNumber = 14;
  public global::ALRALOR.Shared.Proto.SelectTargetRequestProto SelectTarget {
    get { return messageCase_ == MessageOneofCase.SelectTarget ? (global::ALRALOR.Shared.Proto.SelectTargetRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.SelectTarget;
    }
  }

  /// <summary>Field number for the "InspectObject" field.</summary>
  public const int InspectObjectFieldNumber = 15;
  public global::ALRALOR.Shared.Proto.InspectObjectRequestProto InspectObject {
    get { return messageCase_ == MessageOneofCase.InspectObject ? (global::ALRALOR.Shared.Proto.InspectObjectRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.InspectObject;
    }
  }

  /// <summary>Field number for the "FleetSwitch" field.</summary>
  public const int FleetSwitchFieldNumber = 17;
  /// <summary>
  /// FleetSwitch uses field number 17 but is declared before CloseContract, which uses 16. The wire
  /// tags follow the field numbers, not the declaration order.
  /// </summary>
  public global::ALRALOR.Shared.Proto.FleetSwitchRequestProto FleetSwitch {
    get { return messageCase_ == MessageOneofCase.FleetSwitch ? (global::ALRALOR.Shared.Proto.FleetSwitchRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.FleetSwitch;
    }
  }

  /// <summary>Field number for the "CloseContract" field.</summary>
  public const int CloseContractFieldNumber = 16;
  /// <summary>
  /// Field 16 is the first payload that needs a two-byte tag on the wire. See InternalWriteTo and
  /// CalculateSize.
  /// </summary>
  public global::ALRALOR.Shared.Proto.CloseContractRequestProto CloseContract {
    get { return messageCase_ == MessageOneofCase.CloseContract ? (global::ALRALOR.Shared.Proto.CloseContractRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.CloseContract;
    }
  }

  /// <summary>Field number for the "ShipServiceQuoteRequest" field.</summary>
  public const int ShipServiceQuoteRequestFieldNumber = 19;
  /// <summary>
  /// Field numbers here jump from 17 to 19, because number 18 belongs to F2RestartIntent, which is
  /// declared last.
  /// </summary>
  public global::ALRALOR.Shared.Proto.ShipServiceQuoteRequestProto ShipServiceQuoteRequest {
    get { return messageCase_ == MessageOneofCase.ShipServiceQuoteRequest ? (global::ALRALOR.Shared.Proto.ShipServiceQuoteRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.ShipServiceQuoteRequest;
    }
  }

  /// <summary>Field number for the "ShipServiceConfirm" field.</summary>
  public const int ShipServiceConfirmFieldNumber = 20;
  public global::ALRALOR.Shared.Proto.ShipServiceConfirmProto ShipServiceConfirm {
    get { return messageCase_ == MessageOneofCase.ShipServiceConfirm ? (global::ALRALOR.Shared.Proto.ShipServiceConfirmProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.ShipServiceConfirm;
    }
  }

  /// <summary>Field number for the "FleetInsuranceRequest" field.</summary>
  public const int FleetInsuranceRequestFieldNumber = 21;
  public global::ALRALOR.Shared.Proto.FleetInsuranceRequestProto FleetInsuranceRequest {
    get { return messageCase_ == MessageOneofCase.FleetInsuranceRequest ? (global::ALRALOR.Shared.Proto.FleetInsuranceRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.FleetInsuranceRequest;
    }
  }

  /// <summary>Field number for the "FleetSkyPrepare" field.</summary>
  public const int FleetSkyPrepareFieldNumber = 22;
  public global::ALRALOR.Shared.Proto.FleetSkyPrepareRequestProto FleetSkyPrepare {
    get { return messageCase_ == MessageOneofCase.FleetSkyPrepare ? (global::ALRALOR.Shared.Proto.FleetSkyPrepareRequestProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.FleetSkyPrepare;
    }
  }

  /// <summary>Field number for the "F2RestartIntent" field.</summary>
  public const int F2RestartIntentFieldNumber = 18;
  /// <summary>
  /// F2RestartIntent uses field number 18, which lies between FleetSwitch and
  /// ShipServiceQuoteRequest in wire order even though it is declared last.
  /// </summary>
  public global::ALRALOR.Shared.Proto.F2RestartIntentProto F2RestartIntent {
    get { return messageCase_ == MessageOneofCase.F2RestartIntent ? (global::ALRALOR.Shared.Proto.F2RestartIntentProto) message_ : null; }
    set {
      message_ = value;
      messageCase_ = value == null ? MessageOneofCase.None : MessageOneofCase.F2RestartIntent;
    }
  }

  /// <summary>
  /// The single slot shared by all oneof members. It is typed as object, and the value in
  /// messageCase_ tells the getters which type it holds.
  /// </summary>
  private object message_;
  /// <summary>Enum of possible cases for the "Message" oneof.</summary>
  public enum MessageOneofCase {
    /// <summary>
    /// None means no payload is set. It is the starting state, the state after ClearMessage, and
    /// the state after any payload property is assigned null.
    /// </summary>
    None = 0,
    /// <summary>
    /// Each case value equals its member's field number. GetHashCode mixes in the numeric case, so
    /// these values affect hashes as well as identifying the member.
    /// </summary>
    ConnectionRequest = 1,
    PlayerInput = 2,
    RestartGame = 3,
    Ack = 4,
    AcceptContract = 5,
    AbandonContract = 6,
    DeliverContract = 7,
    DockRequest = 8,
    UndockRequest = 9,
    SetCurrentProject = 10,
    ContributeToProject = 11,
    LaunchProject = 12,
    GatePreviewAck = 13,
    SelectTarget = 14,
    InspectObject = 15,
    /// <summary>
    /// FleetSwitch (17) is listed before CloseContract (16), so the enum's declaration order is not
    /// numeric order. Compare by name or by value, never by position in the list.
    /// </summary>
    FleetSwitch = 17,
    CloseContract = 16,
    ShipServiceQuoteRequest = 19,
    ShipServiceConfirm = 20,
    FleetInsuranceRequest = 21,
    FleetSkyPrepare = 22,
    /// <summary>
    /// F2RestartIntent takes number 18 even though it is listed last.
    /// </summary>
    F2RestartIntent = 18,
  }
  /// <summary>
  /// Starts at None. Only the payload setters, ClearMessage and the parser change it.
  /// </summary>
  private MessageOneofCase messageCase_ = MessageOneofCase.None;
  /// <summary>
  /// Read-only outside the class. Callers switch on this value to find which payload property is
  /// non-null.
  /// </summary>
  public MessageOneofCase MessageCase {
    get { return messageCase_; }
  }

  /// <summary>
  /// Empties only the oneof. ControlContext and the unknown fields stay as they are.
  /// </summary>
  public void ClearMessage() {
    messageCase_ = MessageOneofCase.None;
    message_ = null;
  }

  /// <summary>
  /// A null argument or an object of another type becomes null after the as cast, and the typed
  /// overload then returns false.
  /// </summary>
  public override bool Equals(object other) {
    return Equals(other as ClientMessageProto);
  }

  /// <summary>
  /// Value equality that compares ControlContext, each payload through its getter, the case and the
  /// unknown fields. Two fresh messages are equal, because every comparison is null against null.
  /// </summary>
  public bool Equals(ClientMessageProto other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // object.Equals treats two nulls as equal and otherwise calls the sub-message's Equals, so an
    // absent ControlContext matches only another absent one.
    if (!object.Equals(ControlContext, other.ControlContext)) return false;
    // Each getter returns null unless its member is active, so this chain compares only the active
    // payload of each side. A message holding PlayerInput against one holding Ack fails at the
    // PlayerInput line, where the value is compared with null.
    if (!object.Equals(ConnectionRequest, other.ConnectionRequest)) return false;
    if (!object.Equals(PlayerInput, other.PlayerInput)) return false;
    if (!object.Equals(RestartGame, other.RestartGame)) return false;
    if (!object.Equals(Ack, other.Ack)) return false;
    if (!object.Equals(AcceptContract, other.AcceptContract)) return false;
    if (!object.Equals(AbandonContract, other.AbandonContract)) return false;
    if (!object.Equals(DeliverContract, other.DeliverContract)) return false;
    if (!object.Equals(DockRequest, other.DockRequest)) return false;
    if (!object.Equals(UndockRequest, other.UndockRequest)) return false;
    if (!object.Equals(SetCurrentProject, other.SetCurrentProject)) return false;
    if (!object.Equals(ContributeToProject, other.ContributeToProject)) return false;
    if (!object.Equals(LaunchProject, other.LaunchProject)) return false;
    if (!object.Equals(GatePreviewAck, other.GatePreviewAck)) return false;
    if (!object.Equals(SelectTarget, other.SelectTarget)) return false;
    if (!object.Equals(InspectObject, other.InspectObject)) return false;
    if (!object.Equals(FleetSwitch, other.FleetSwitch)) return false;
    if (!object.Equals(CloseContract, other.CloseContract)) return false;
    if (!object.Equals(ShipServiceQuoteRequest, other.ShipServiceQuoteRequest)) return false;
    if (!object.Equals(ShipServiceConfirm, other.ShipServiceConfirm)) return false;
    if (!object.Equals(FleetInsuranceRequest, other.FleetInsuranceRequest)) return false;
    if (!object.Equals(FleetSkyPrepare, other.FleetSkyPrepare)) return false;
    if (!object.Equals(F2RestartIntent, other.F2RestartIntent)) return false;
    // The case comparison also separates messages whose payload lines all compared as null on both
    // sides.
    if (MessageCase != other.MessageCase) return false;
    // object.Equals treats two null unknown-field sets as equal, so a message that never met an
    // unknown tag matches another such message.
    return Equals(_unknownFields, other._unknownFields);
  }

  /// <summary>
  /// XOR-combines the hashes of the parts that Equals compares, so equal messages produce equal
  /// hashes.
  /// </summary>
  public override int GetHashCode() {
    // A message with no ControlContext, no payload and no unknown fields ends with hash 1, because
    // the case None adds 0.
    int hash = 1;
    // An absent ControlContext contributes nothing, which matches Equals treating two nulls as
    // equal.
    if (controlContext_ != null) hash ^= ControlContext.GetHashCode();
    // At most one of these case checks passes, so only the active payload's hash goes in. Example:
    // with PlayerInput set and nothing else, the result is 1 ^ PlayerInput.GetHashCode() ^ 2.
    if (messageCase_ == MessageOneofCase.ConnectionRequest) hash ^= ConnectionRequest.GetHashCode();
    if (messageCase_ == MessageOneofCase.PlayerInput) hash ^= PlayerInput.GetHashCode();
    if (messageCase_ == MessageOneofCase.RestartGame) hash ^= RestartGame.GetHashCode();
    if (messageCase_ == MessageOneofCase.Ack) hash ^= Ack.GetHashCode();
    if (messageCase_ == MessageOneofCase.AcceptContract) hash ^= AcceptContract.GetHashCode();
    if (messageCase_ == MessageOneofCase.AbandonContract) hash ^= AbandonContract.GetHashCode();
    if (messageCase_ == MessageOneofCase.DeliverContract) hash ^= DeliverContract.GetHashCode();
    if (messageCase_ == MessageOneofCase.DockRequest) hash ^= DockRequest.GetHashCode();
    if (messageCase_ == MessageOneofCase.UndockRequest) hash ^= UndockRequest.GetHashCode();
    if (messageCase_ == MessageOneofCase.SetCurrentProject) hash ^= SetCurrentProject.GetHashCode();
    if (messageCase_ == MessageOneofCase.ContributeToProject) hash ^= ContributeToProject.GetHashCode();
    if (messageCase_ == MessageOneofCase.LaunchProject) hash ^= LaunchProject.GetHashCode();
    if (messageCase_ == MessageOneofCase.GatePreviewAck) hash ^= GatePreviewAck.GetHashCode();
    if (messageCase_ == MessageOneofCase.SelectTarget) hash ^= SelectTarget.GetHashCode();
    if (messageCase_ == MessageOneofCase.InspectObject) hash ^= InspectObject.GetHashCode();
    if (messageCase_ == MessageOneofCase.FleetSwitch) hash ^= FleetSwitch.GetHashCode();
    if (messageCase_ == MessageOneofCase.CloseContract) hash ^= CloseContract.GetHashCode();
    if (messageCase_ == MessageOneofCase.ShipServiceQuoteRequest) hash ^= ShipServiceQuoteRequest.GetHashCode();
    if (messageCase_ == MessageOneofCase.ShipServiceConfirm) hash ^= ShipServiceConfirm.GetHashCode();
    if (messageCase_ == MessageOneofCase.FleetInsuranceRequest) hash ^= FleetInsuranceRequest.GetHashCode();
    if (messageCase_ == MessageOneofCase.FleetSkyPrepare) hash ^= FleetSkyPrepare.GetHashCode();
    if (messageCase_ == MessageOneofCase.F2RestartIntent) hash ^= F2RestartIntent.GetHashCode();
    // The numeric case value is mixed in as well, so the result also depends on the case number
    // shown in the enum.
    hash ^= (int) messageCase_;
    // Unknown fields join the hash only when some have been stored.
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  /// <summary>
  /// Builds diagnostic JSON text of the message through the library's JsonFormatter. The debugger
  /// display attribute above shows this text.
  /// </summary>
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  /// <summary>
  /// Passes this message to the output stream, which writes it through the buffer path in
  /// InternalWriteTo below.
  /// </summary>
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }
  /// <summary>
  /// Writes the active payload, then ControlContext, then unknown fields, in ascending field-number
  /// order. Each tag is the field number shifted left by three with wire type 2 (length-delimited)
  /// in the low bits, written as raw varint bytes. The bytes written must add up to what
  /// CalculateSize returns.
  /// </summary>
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // The case checks ensure at most one payload is written, whatever stale values other code
    // might expect.
    if (messageCase_ == MessageOneofCase.ConnectionRequest) {
      // Tag 10 is field 1 times 8 plus wire type 2. Fields 1 to 15 give tags below 128, which fit
      // in one varint byte, for example 15 times 8 plus 2 = 122.
      output.WriteRawTag(10);
      // WriteMessage writes the sub-message's length first and then its bytes, which lets a reader
      // skip or bound the nested message.
      output.WriteMessage(ConnectionRequest);
    }
    if (messageCase_ == MessageOneofCase.PlayerInput) {
      output.WriteRawTag(18);
      output.WriteMessage(PlayerInput);
    }
    if (messageCase_ == MessageOneofCase.RestartGame) {
      output.WriteRawTag(26);
      output.WriteMessage(RestartGame);
    }
    if (messageCase_ == MessageOneofCase.Ack) {
      output.WriteRawTag(34);
      output.WriteMessage(Ack);
    }
    if (messageCase_ == MessageOneofCase.AcceptContract) {
      output.WriteRawTag(42);
      output.WriteMessage(AcceptContract);
    }
    if (messageCase_ == MessageOneofCase.AbandonContract) {
      output.WriteRawTag(50);
      output.WriteMessage(AbandonContract);
    }
    if (messageCase_ == MessageOneofCase.DeliverContract) {
      output.WriteRawTag(58);
      output.WriteMessage(DeliverContract);
    }
    if (messageCase_ == MessageOneofCase.DockRequest) {
      output.WriteRawTag(66);
      output.WriteMessage(DockRequest);
    }
    if (messageCase_ == MessageOneofCase.UndockRequest) {
      output.WriteRawTag(74);
      output.WriteMessage(UndockRequest);
    }
    if (messageCase_ == MessageOneofCase.SetCurrentProject) {
      output.WriteRawTag(82);
      output.WriteMessage(SetCurrentProject);
    }
    if (messageCase_ == MessageOneofCase.ContributeToProject) {
      output.WriteRawTag(90);
      output.WriteMessage(ContributeToProject);
    }
    if (messageCase_ == MessageOneofCase.LaunchProject) {
      output.WriteRawTag(98);
      output.WriteMessage(LaunchProject);
    }
    if (messageCase_ == MessageOneofCase.GatePreviewAck) {
      output.WriteRawTag(106);
      output.WriteMessage(GatePreviewAck);
    }
    if (messageCase_ == MessageOneofCase.SelectTarget) {
      output.WriteRawTag(114);
      output.WriteMessage(SelectTarget);
    }
    if (messageCase_ == MessageOneofCase.InspectObject) {
      output.WriteRawTag(122);
      output.WriteMessage(InspectObject);
    }
    if (messageCase_ == MessageOneofCase.CloseContract) {
      // Field 16 gives tag 16 × 8 + 2 = 130. That is at least 128, so the varint takes two bytes:
      // the low seven bits (2) with the continuation bit set give 130, then 130 shifted right by 7
      // gives 1.
      output.WriteRawTag(130, 1);
      output.WriteMessage(CloseContract);
    }
    if (messageCase_ == MessageOneofCase.FleetSwitch) {
      output.WriteRawTag(138, 1);
      output.WriteMessage(FleetSwitch);
    }
    if (messageCase_ == MessageOneofCase.F2RestartIntent) {
      // Field 18 gives tag 146, so its bytes are 146 and 1, placed between FleetSwitch (17) and
      // ShipServiceQuoteRequest (19).
      output.WriteRawTag(146, 1);
      output.WriteMessage(F2RestartIntent);
    }
    if (messageCase_ == MessageOneofCase.ShipServiceQuoteRequest) {
      output.WriteRawTag(154, 1);
      output.WriteMessage(ShipServiceQuoteRequest);
    }
    if (messageCase_ == MessageOneofCase.ShipServiceConfirm) {
      // Field 20 gives tag 162. Its varint is 162 and 1, and the parser sees it as case 162.
      output.WriteRawTag(162, 1);
      output.WriteMessage(ShipServiceConfirm);
    }
    if (messageCase_ == MessageOneofCase.FleetInsuranceRequest) {
      output.WriteRawTag(170, 1);
      output.WriteMessage(FleetInsuranceRequest);
    }
    if (messageCase_ == MessageOneofCase.FleetSkyPrepare) {
      output.WriteRawTag(178, 1);
      output.WriteMessage(FleetSkyPrepare);
    }
    // ControlContext comes after every payload because its field number, 100, is the highest.
    // Readers accept fields in any order, so this placement only decides where its bytes sit.
    if (controlContext_ != null) {
      // Field 100 gives tag 802. Its varint is 802 & 127 = 34 with the continuation bit set, which
      // is 162, followed by 802 >> 7 = 6. This is why the first byte matches field 20's tag byte
      // while the full tag differs.
      output.WriteRawTag(162, 6);
      output.WriteMessage(ControlContext);
    }
    // Unknown fields are written back last, in the form the parser stored them.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  /// <summary>
  /// Returns the exact byte count InternalWriteTo produces. If a tag width here does not match the
  /// bytes written there, length prefixes in any enclosing message become wrong.
  /// </summary>
  public int CalculateSize() {
    int size = 0;
    if (controlContext_ != null) {
      // Two tag bytes for field 100 (162, 6). ComputeMessageSize adds the length prefix and the
      // body.
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(ControlContext);
    }
    if (messageCase_ == MessageOneofCase.ConnectionRequest) {
      // One tag byte for each field from 1 to 15.
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(ConnectionRequest);
    }
    if (messageCase_ == MessageOneofCase.PlayerInput) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(PlayerInput);
    }
    if (messageCase_ == MessageOneofCase.RestartGame) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(RestartGame);
    }
    if (messageCase_ == MessageOneofCase.Ack) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Ack);
    }
    if (messageCase_ == MessageOneofCase.AcceptContract) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(AcceptContract);
    }
    if (messageCase_ == MessageOneofCase.AbandonContract) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(AbandonContract);
    }
    if (messageCase_ == MessageOneofCase.DeliverContract) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(DeliverContract);
    }
    if (messageCase_ == MessageOneofCase.DockRequest) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(DockRequest);
    }
    if (messageCase_ == MessageOneofCase.UndockRequest) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(UndockRequest);
    }
    if (messageCase_ == MessageOneofCase.SetCurrentProject) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(SetCurrentProject);
    }
    if (messageCase_ == MessageOneofCase.ContributeToProject) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(ContributeToProject);
    }
    if (messageCase_ == MessageOneofCase.LaunchProject) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(LaunchProject);
    }
    if (messageCase_ == MessageOneofCase.GatePreviewAck) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(GatePreviewAck);
    }
    if (messageCase_ == MessageOneofCase.SelectTarget) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(SelectTarget);
    }
    if (messageCase_ == MessageOneofCase.InspectObject) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(InspectObject);
    }
    if (messageCase_ == MessageOneofCase.FleetSwitch) {
      // Two tag bytes for each field from 16 upward, which covers FleetSwitch and every member
      // after it here.
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(FleetSwitch);
    }
    if (messageCase_ == MessageOneofCase.CloseContract) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(CloseContract);
    }
    if (messageCase_ == MessageOneofCase.ShipServiceQuoteRequest) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(ShipServiceQuoteRequest);
    }
    if (messageCase_ == MessageOneofCase.ShipServiceConfirm) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(ShipServiceConfirm);
    }
    if (messageCase_ == MessageOneofCase.FleetInsuranceRequest) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(FleetInsuranceRequest);
    }
    if (messageCase_ == MessageOneofCase.FleetSkyPrepare) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(FleetSkyPrepare);
    }
    if (messageCase_ == MessageOneofCase.F2RestartIntent) {
      size += 2 + pb::CodedOutputStream.ComputeMessageSize(F2RestartIntent);
    }
    // Unknown fields count toward the size only when some have been stored.
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  /// <summary>
  /// Merges another message into this one following the oneof rules. A payload of the same case
  /// merges into the existing instance, while a different case replaces it. The other message is
  /// only read.
  /// </summary>
  public void MergeFrom(ClientMessageProto other) {
    // A null source leaves this message unchanged.
    if (other == null) {
      return;
    }
    // ControlContext merges field by field into the existing instance, creating an empty one first
    // if needed. A source without ControlContext leaves this one as it is.
    if (other.controlContext_ != null) {
      if (controlContext_ == null) {
        ControlContext = new global::ALRALOR.Shared.Proto.ControlContextProto();
      }
      ControlContext.MergeFrom(other.ControlContext);
    }
    // A source with MessageCase None matches no case, so this message's payload is kept.
    switch (other.MessageCase) {
      case MessageOneofCase.ConnectionRequest:
        // The getter returns null whenever this message holds a different case, so a fresh
        // instance is created, and the setter switches the case. Example: this holds Ack and the
        // source holds ConnectionRequest, so Ack is dropped and a new ConnectionRequest takes the
        // source's values.
        if (ConnectionRequest == null) {
          ConnectionRequest = new global::ALRALOR.Shared.Proto.ConnectionRequestProto();
        }
        // When both messages already held this case, the source's fields are merged into the
        // existing payload, mutating an instance the caller may also hold a reference to.
        ConnectionRequest.MergeFrom(other.ConnectionRequest);
        break;
      case MessageOneofCase.PlayerInput:
        if (PlayerInput == null) {
          PlayerInput = new global::ALRALOR.Shared.Proto.PlayerInputProto();
        }
        PlayerInput.MergeFrom(other.PlayerInput);
        break;
      case MessageOneofCase.RestartGame:
        if (RestartGame == null) {
          RestartGame = new global::ALRALOR.Shared.Proto.RestartGameProto();
        }
        RestartGame.MergeFrom(other.RestartGame);
        break;
      case MessageOneofCase.Ack:
        if (Ack == null) {
          Ack = new global::ALRALOR.Shared.Proto.ClientAckProto();
        }
        Ack.MergeFrom(other.Ack);
        break;
      case MessageOneofCase.AcceptContract:
        if (AcceptContract == null) {
          AcceptContract = new global::ALRALOR.Shared.Proto.AcceptContractRequestProto();
        }
        AcceptContract.MergeFrom(other.AcceptContract);
        break;
      case MessageOneofCase.AbandonContract:
        if (AbandonContract == null) {
          AbandonContract = new global::ALRALOR.Shared.Proto.AbandonContractRequestProto();
        }
        AbandonContract.MergeFrom(other.AbandonContract);
        break;
      case MessageOneofCase.DeliverContract:
        if (DeliverContract == null) {
          DeliverContract = new global::ALRALOR.Shared.Proto.DeliverContractRequestProto();
        }
        DeliverContract.MergeFrom(other.DeliverContract);
        break;
      case MessageOneofCase.DockRequest:
        if (DockRequest == null) {
          DockRequest = new global::ALRALOR.Shared.Proto.DockRequestProto();
        }
        DockRequest.MergeFrom(other.DockRequest);
        break;
      case MessageOneofCase.UndockRequest:
        if (UndockRequest == null) {
          UndockRequest = new global::ALRALOR.Shared.Proto.UndockRequestProto();
        }
        UndockRequest.MergeFrom(other.UndockRequest);
        break;
      case MessageOneofCase.SetCurrentProject:
        if (SetCurrentProject == null) {
          SetCurrentProject = new global::ALRALOR.Shared.Proto.SetCurrentProjectRequestProto();
        }
        SetCurrentProject.MergeFrom(other.SetCurrentProject);
        break;
      case MessageOneofCase.ContributeToProject:
        if (ContributeToProject == null) {
          ContributeToProject = new global::ALRALOR.Shared.Proto.ContributeToProjectRequestProto();
        }
        ContributeToProject.MergeFrom(other.ContributeToProject);
        break;
      case MessageOneofCase.LaunchProject:
        if (LaunchProject == null) {
          LaunchProject = new global::ALRALOR.Shared.Proto.LaunchProjectRequestProto();
        }
        LaunchProject.MergeFrom(other.LaunchProject);
        break;
      case MessageOneofCase.GatePreviewAck:
        if (GatePreviewAck == null) {
          GatePreviewAck = new global::ALRALOR.Shared.Proto.GatePreviewAcknowledgeProto();
        }
        GatePreviewAck.MergeFrom(other.GatePreviewAck);
        break;
      case MessageOneofCase.SelectTarget:
        if (SelectTarget == null) {
          SelectTarget = new global::ALRALOR.Shared.Proto.SelectTargetRequestProto();
        }
        SelectTarget.MergeFrom(other.SelectTarget);
        break;
      case MessageOneofCase.InspectObject:
        if (InspectObject == null) {
          InspectObject = new global::ALRALOR.Shared.Proto.InspectObjectRequestProto();
        }
        InspectObject.MergeFrom(other.InspectObject);
        break;
      case MessageOneofCase.FleetSwitch:
        if (FleetSwitch == null) {
          FleetSwitch = new global::ALRALOR.Shared.Proto.FleetSwitchRequestProto();
        }
        FleetSwitch.MergeFrom(other.FleetSwitch);
        break;
      case MessageOneofCase.CloseContract:
        if (CloseContract == null) {
          CloseContract = new global::ALRALOR.Shared.Proto.CloseContractRequestProto();
        }
        CloseContract.MergeFrom(other.CloseContract);
        break;
      case MessageOneofCase.ShipServiceQuoteRequest:
        if (ShipServiceQuoteRequest == null) {
          ShipServiceQuoteRequest = new global::ALRALOR.Shared.Proto.ShipServiceQuoteRequestProto();
        }
        ShipServiceQuoteRequest.MergeFrom(other.ShipServiceQuoteRequest);
        break;
      case MessageOneofCase.ShipServiceConfirm:
        if (ShipServiceConfirm == null) {
          ShipServiceConfirm = new global::ALRALOR.Shared.Proto.ShipServiceConfirmProto();
        }
        ShipServiceConfirm.MergeFrom(other.ShipServiceConfirm);
        break;
      case MessageOneofCase.FleetInsuranceRequest:
        if (FleetInsuranceRequest == null) {
          FleetInsuranceRequest = new global::ALRALOR.Shared.Proto.FleetInsuranceRequestProto();
        }
        FleetInsuranceRequest.MergeFrom(other.FleetInsuranceRequest);
        break;
      case MessageOneofCase.FleetSkyPrepare:
        if (FleetSkyPrepare == null) {
          FleetSkyPrepare = new global::ALRALOR.Shared.Proto.FleetSkyPrepareRequestProto();
        }
        FleetSkyPrepare.MergeFrom(other.FleetSkyPrepare);
        break;
      case MessageOneofCase.F2RestartIntent:
        if (F2RestartIntent == null) {
          F2RestartIntent = new global::ALRALOR.Shared.Proto.F2RestartIntentProto();
        }
        F2RestartIntent.MergeFrom(other.F2RestartIntent);
        break;
    }

    // Combines the unknown fields of both messages through the library helper.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  /// <summary>
  /// Reads from the stream into this message through InternalMergeFrom, merging with whatever the
  /// message already holds instead of resetting it first.
  /// </summary>
  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }
  /// <summary>
  /// Reads tags until the input ends and sends each field to its member. Because it merges rather
  /// than resets, field order and repeated fields decide the result. A payload tag followed by a
  /// different payload tag leaves only the last one, while ControlContext can arrive anywhere.
  /// </summary>
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of the current input or length limit, which ends the loop
    // normally.
    while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag are its wire type, and 4 marks the end of a group. Returning
      // here hands control back to the reader of the enclosing group instead of storing the tag.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch (tag) {
        default:
          // Any tag not listed here, including known field numbers sent with another wire type, is
          // stored in _unknownFields. The library creates the set on first use.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        // Each payload case follows this pattern. It builds a new sub-message, copies in the
        // current value if the same case is already active, merges the bytes from the stream on
        // top, and then assigns the result, which also sets the case.
        case 10: {
          global::ALRALOR.Shared.Proto.ConnectionRequestProto subBuilder = new global::ALRALOR.Shared.Proto.ConnectionRequestProto();
          // Copying the existing value first makes repeated occurrences of the same field merge,
          // as protobuf requires. Example: two ConnectionRequest entries in one stream yield one
          // payload carrying the fields of both.
          if (messageCase_ == MessageOneofCase.ConnectionRequest) {
            subBuilder.MergeFrom(ConnectionRequest);
          }
          // ReadMessage reads the length prefix and then parses exactly that many bytes into
          // subBuilder.
          input.ReadMessage(subBuilder);
          // The assignment replaces the earlier instance instead of mutating it, so a reference
          // taken before parsing keeps its old contents.
          ConnectionRequest = subBuilder;
          break;
        }
        case 18: {
          global::ALRALOR.Shared.Proto.PlayerInputProto subBuilder = new global::ALRALOR.Shared.Proto.PlayerInputProto();
          if (messageCase_ == MessageOneofCase.PlayerInput) {
            subBuilder.MergeFrom(PlayerInput);
          }
          input.ReadMessage(subBuilder);
          PlayerInput = subBuilder;
          break;
        }
        case 26: {
          global::ALRALOR.Shared.Proto.RestartGameProto subBuilder = new global::ALRALOR.Shared.Proto.RestartGameProto();
          if (messageCase_ == MessageOneofCase.RestartGame) {
            subBuilder.MergeFrom(RestartGame);
          }
          input.ReadMessage(subBuilder);
          RestartGame = subBuilder;
          break;
        }
        case 34: {
          global::ALRALOR.Shared.Proto.ClientAckProto subBuilder = new global::ALRALOR.Shared.Proto.ClientAckProto();
          if (messageCase_ == MessageOneofCase.Ack) {
            subBuilder.MergeFrom(Ack);
          }
          input.ReadMessage(subBuilder);
          Ack = subBuilder;
          break;
        }
        case 42: {
          global::ALRALOR.Shared.Proto.AcceptContractRequestProto subBuilder = new global::ALRALOR.Shared.Proto.AcceptContractRequestProto();
          if (messageCase_ == MessageOneofCase.AcceptContract) {
            subBuilder.MergeFrom(AcceptContract);
          }
          input.ReadMessage(subBuilder);
          AcceptContract = subBuilder;
          break;
        }
        case 50: {
          global::ALRALOR.Shared.Proto.AbandonContractRequestProto subBuilder = new global::ALRALOR.Shared.Proto.AbandonContractRequestProto();
          if (messageCase_ == MessageOneofCase.AbandonContract) {
            subBuilder.MergeFrom(AbandonContract);
          }
          input.ReadMessage(subBuilder);
          AbandonContract = subBuilder;
          break;
        }
        case 58: {
          global::ALRALOR.Shared.Proto.DeliverContractRequestProto subBuilder = new global::ALRALOR.Shared.Proto.DeliverContractRequestProto();
          if (messageCase_ == MessageOneofCase.DeliverContract) {
            subBuilder.MergeFrom(DeliverContract);
          }
          input.ReadMessage(subBuilder);
          DeliverContract = subBuilder;
          break;
        }
        case 66: {
          global::ALRALOR.Shared.Proto.DockRequestProto subBuilder = new global::ALRALOR.Shared.Proto.DockRequestProto();
          if (messageCase_ == MessageOneofCase.DockRequest) {
            subBuilder.MergeFrom(DockRequest);
          }
          input.ReadMessage(subBuilder);
          DockRequest = subBuilder;
          break;
        }
        case 74: {
          global::ALRALOR.Shared.Proto.UndockRequestProto subBuilder = new global::ALRALOR.Shared.Proto.UndockRequestProto();
          if (messageCase_ == MessageOneofCase.UndockRequest) {
            subBuilder.MergeFrom(UndockRequest);
          }
          input.ReadMessage(subBuilder);
          UndockRequest = subBuilder;
          break;
        }
        case 82: {
          global::ALRALOR.Shared.Proto.SetCurrentProjectRequestProto subBuilder = new global::ALRALOR.Shared.Proto.SetCurrentProjectRequestProto();
          if (messageCase_ == MessageOneofCase.SetCurrentProject) {
            subBuilder.MergeFrom(SetCurrentProject);
          }
          input.ReadMessage(subBuilder);
          SetCurrentProject = subBuilder;
          break;
        }
        case 90: {
          global::ALRALOR.Shared.Proto.ContributeToProjectRequestProto subBuilder = new global::ALRALOR.Shared.Proto.ContributeToProjectRequestProto();
          if (messageCase_ == MessageOneofCase.ContributeToProject) {
            subBuilder.MergeFrom(ContributeToProject);
          }
          input.ReadMessage(subBuilder);
          ContributeToProject = subBuilder;
          break;
        }
        case 98: {
          global::ALRALOR.Shared.Proto.LaunchProjectRequestProto subBuilder = new global::ALRALOR.Shared.Proto.LaunchProjectRequestProto();
          if (messageCase_ == MessageOneofCase.LaunchProject) {
            subBuilder.MergeFrom(LaunchProject);
          }
          input.ReadMessage(subBuilder);
          LaunchProject = subBuilder;
          break;
        }
        case 106: {
          global::ALRALOR.Shared.Proto.GatePreviewAcknowledgeProto subBuilder = new global::ALRALOR.Shared.Proto.GatePreviewAcknowledgeProto();
          if (messageCase_ == MessageOneofCase.GatePreviewAck) {
            subBuilder.MergeFrom(GatePreviewAck);
          }
          input.ReadMessage(subBuilder);
          GatePreviewAck = subBuilder;
          break;
        }
        case 114: {
          global::ALRALOR.Shared.Proto.SelectTargetRequestProto subBuilder = new global::ALRALOR.Shared.Proto.SelectTargetRequestProto();
          if (messageCase_ == MessageOneofCase.SelectTarget) {
            subBuilder.MergeFrom(SelectTarget);
          }
          input.ReadMessage(subBuilder);
          SelectTarget = subBuilder;
          break;
        }
        case 122: {
          global::ALRALOR.Shared.Proto.InspectObjectRequestProto subBuilder = new global::ALRALOR.Shared.Proto.InspectObjectRequestProto();
          if (messageCase_ == MessageOneofCase.InspectObject) {
            subBuilder.MergeFrom(InspectObject);
          }
          input.ReadMessage(subBuilder);
          InspectObject = subBuilder;
          break;
        }
        // The switch matches decoded tag values, not raw bytes. The two bytes 130 and 1 written
        // for field 16 arrive here as the single value 130.
        case 130: {
          global::ALRALOR.Shared.Proto.CloseContractRequestProto subBuilder = new global::ALRALOR.Shared.Proto.CloseContractRequestProto();
          if (messageCase_ == MessageOneofCase.CloseContract) {
            subBuilder.MergeFrom(CloseContract);
          }
          input.ReadMessage(subBuilder);
          CloseContract = subBuilder;
          break;
        }
        // Tag 138 is field 17 (FleetSwitch). These cases appear in field-number order, which
        // differs from the declaration order of the properties.
        case 138: {
          global::ALRALOR.Shared.Proto.FleetSwitchRequestProto subBuilder = new global::ALRALOR.Shared.Proto.FleetSwitchRequestProto();
          if (messageCase_ == MessageOneofCase.FleetSwitch) {
            subBuilder.MergeFrom(FleetSwitch);
          }
          input.ReadMessage(subBuilder);
          FleetSwitch = subBuilder;
          break;
        }
        case 146: {
          global::ALRALOR.Shared.Proto.F2RestartIntentProto subBuilder = new global::ALRALOR.Shared.Proto.F2RestartIntentProto();
          if (messageCase_ == MessageOneofCase.F2RestartIntent) {
            subBuilder.MergeFrom(F2RestartIntent);
          }
          input.ReadMessage(subBuilder);
          F2RestartIntent = subBuilder;
          break;
        }
        case 154: {
          global::ALRALOR.Shared.Proto.ShipServiceQuoteRequestProto subBuilder = new global::ALRALOR.Shared.Proto.ShipServiceQuoteRequestProto();
          if (messageCase_ == MessageOneofCase.ShipServiceQuoteRequest) {
            subBuilder.MergeFrom(ShipServiceQuoteRequest);
          }
          input.ReadMessage(subBuilder);
          ShipServiceQuoteRequest = subBuilder;
          break;
        }
        // Tag 162 here means field 20. Field 100's bytes also begin with 162, but they decode to
        // 802 and land in the case below.
        case 162: {
          global::ALRALOR.Shared.Proto.ShipServiceConfirmProto subBuilder = new global::ALRALOR.Shared.Proto.ShipServiceConfirmProto();
          if (messageCase_ == MessageOneofCase.ShipServiceConfirm) {
            subBuilder.MergeFrom(ShipServiceConfirm);
          }
          input.ReadMessage(subBuilder);
          ShipServiceConfirm = subBuilder;
          break;
        }
        case 170: {
          global::ALRALOR.Shared.Proto.FleetInsuranceRequestProto subBuilder = new global::ALRALOR.Shared.Proto.FleetInsuranceRequestProto();
          if (messageCase_ == MessageOneofCase.FleetInsuranceRequest) {
            subBuilder.MergeFrom(FleetInsuranceRequest);
          }
          input.ReadMessage(subBuilder);
          FleetInsuranceRequest = subBuilder;
          break;
        }
        case 178: {
          global::ALRALOR.Shared.Proto.FleetSkyPrepareRequestProto subBuilder = new global::ALRALOR.Shared.Proto.FleetSkyPrepareRequestProto();
          if (messageCase_ == MessageOneofCase.FleetSkyPrepare) {
            subBuilder.MergeFrom(FleetSkyPrepare);
          }
          input.ReadMessage(subBuilder);
          FleetSkyPrepare = subBuilder;
          break;
        }
        // Tag 802 is field 100, wire type 2.
        case 802: {
          // Creates ControlContext only when absent, so repeated occurrences accumulate into one
          // instance.
          if (controlContext_ == null) {
            ControlContext = new global::ALRALOR.Shared.Proto.ControlContextProto();
          }
          // Unlike the oneof cases, the stream is read straight into the existing ControlContext
          // object, so that object itself is modified, including any instance a caller assigned
          // earlier.
          input.ReadMessage(ControlContext);
          break;
        }
      }
    }
  }

}

#endregion

}

#endregion Designer generated code
