/*
 * Records the paint stamps that hard collisions leave on each connected player's ships, and
 * returns the active ship's stamps as state. Bind links a client to its entity, keyed by the
 * world's ECS context and the entity's creation index, and keeps one stamp history per ship
 * instance. Collision events from the contact sink are matched against those links, appended to
 * the active ship's buffer, and mark the player session dirty. Remove, or a Bind with a new
 * generation, drops the client's session and all of its links.
 */
namespace ALRALOR.Server.Network;

using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;

/// <summary>Присоединения и текущий корпус каждого активного игрока; состояние привязано к ECS-контексту сектора.</summary>
public sealed class SessionShipWearStore : ILivingPaintContactSink
{
	private readonly Dictionary<uint, Session> _sessions = [];
	private readonly Dictionary<(object Scope, int EntityId), uint> _bindings = [];

	void ILivingPaintContactSink.OnLivingPaintContact(in LivingPaintCollisionEvent contactEvent) =>
		OnLivingPaintContact(contactEvent);

	public void Bind(GameWorld world, GameEntity entity, uint clientId, string generation)
	{
		if (!entity.hasOwnedFleet)
		{
			return;
		}

		// A different generation string means a new session for this client, so the earlier ship
		// histories are discarded before rebinding.
		if (_sessions.TryGetValue(clientId, out var bindingSession) && bindingSession.Generation != generation)
		{
			Remove(clientId);
		}

		if (!_sessions.TryGetValue(clientId, out var session))
		{
			session = _sessions[clientId] = new Session { Generation = generation };
		}

		var instance = entity.ownedFleet.State.Ship(entity.ownedFleet.State.ActiveShipInstanceId);
		// Rebinding the same entity with the same active ship keeps the existing link and returns
		// early.
		if (ReferenceEquals(session.Entity, entity) && session.InstanceId == instance.ShipInstanceId)
		{
			return;
		}

		// A client keeps at most one link, so any earlier one, for example in another context, is
		// removed first.
		foreach (var value in _bindings.Where(value => value.Value == clientId).Select(value => value.Key).ToArray())
		{
			_bindings.Remove(value);
		}

		session.Entity = entity;
		session.InstanceId = instance.ShipInstanceId;
		session.HullId = instance.HullId;
		// Histories of other instances stay in Ships, so switching back to a ship resumes its
		// sequence and stamps.
		if (!session.Ships.ContainsKey(instance.ShipInstanceId))
		{
			session.Ships[instance.ShipInstanceId] = new Ship();
		}
		_bindings[(world.Context, entity.creationIndex)] = clientId;
	}

	public LivingPaintShipState? Get(GameEntity entity)
	{
		// The session is found by the entity's player id, so this succeeds only when that id
		// equals the client id given to Bind, and only for the exact entity that was bound.
		if (!entity.hasPlayerOwned
			|| !_sessions.TryGetValue((uint)entity.playerOwned.PlayerId, out var session)
			|| !ReferenceEquals(session.Entity, entity))
		{
			return null;
		}

		var ship = session.Ships[session.InstanceId];
		// A sequence of 0 means no stamp has been recorded yet, so there is no state to return.
		if (ship.Sequence == 0)
		{
			return null;
		}
		return new LivingPaintShipState(session.InstanceId, session.HullId, ship.Sequence, ship.Sequence,
			ship.Buffer.Stamps.ToArray());
	}

	public void OnLivingPaintContact(in LivingPaintCollisionEvent contact)
	{
		// Contacts are ignored if they lack a scope, have non-finite energy, fall below 5000 J, or
		// hit an unbound ship.
		if (contact.AuthorityScope is null || !float.IsFinite(contact.CollisionEnergyJ)
			|| contact.CollisionEnergyJ < 5000f
			|| !_bindings.TryGetValue((contact.AuthorityScope, contact.ShipEntityId), out var clientId))
		{
			return;
		}
		var session = _sessions[clientId];
		if (session.Entity?.isEnabled != true)
		{
			return;
		}
		var ship = session.Ships[session.InstanceId];
		// Pre-incrementing makes the first stamp number 1; checked throws on overflow instead of
		// wrapping.
		ship.Buffer.Append(LivingPaintStampFactory.Create(checked(++ship.Sequence), contact));
		session.Entity.MarkPlayerSessionDirty();
	}

	public void Remove(uint clientId)
	{
		_sessions.Remove(clientId);
		foreach (var value in _bindings.Where(value => value.Value == clientId).Select(value => value.Key).ToArray())
		{
			_bindings.Remove(value);
		}
	}

	private sealed class Session
	{
		public GameEntity? Entity;
		public string Generation = string.Empty;
		public readonly Dictionary<string, Ship> Ships = [];
		public string InstanceId = string.Empty;
		public string HullId = string.Empty;
	}

	private sealed class Ship
	{
		public ulong Sequence;
		public readonly LivingPaintStampBuffer Buffer = new();
	}
}
