/*
 * Queues abandon requests for player entities and forwards each one to the lifecycle system's
 * Abandon call. Requests wait in a first-in, first-out queue until Execute drains it in arrival
 * order. ProcessSingle abandons immediately without using the queue. RemoveRequestsForEntity
 * removes a player's pending requests before they run.
 */
using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// ContractAbandonSystem.
    ///
    /// Drains queued abandon requests and hands each one to ContractLifecycleSystem.Abandon.
    /// </summary>
    public sealed class ContractAbandonSystem : Entitas.IExecuteSystem, Entitas.ISystem
    {
        private readonly ContractLifecycleSystem _contracts;
        private readonly Queue<(GameEntity entity, uint contractId)> _inputQueue = new Queue<(GameEntity, uint)>();

        public ContractAbandonSystem(IClientErrorSink errorSink, ContractLifecycleSystem contracts = null)
        {
            // When no lifecycle instance is injected, a default one is built with only the error
            // sink, and its other three arguments are null.
            _contracts = contracts ?? new ContractLifecycleSystem(
                null, null, errorSink, null);
        }

        public void EnqueueRequest(GameEntity playerEntity, uint contractId)
        {
            _inputQueue.Enqueue((playerEntity, contractId));
        }

        /// <summary>Remove queued requests for an entity.</summary>
        public void RemoveRequestsForEntity(GameEntity playerEntity)
        {
            // Rebuilds the queue without any of the entity's entries and keeps the remaining
            // requests in their original order.
            var tmp = new Queue<(GameEntity entity, uint contractId)>();
            while (_inputQueue.Count > 0)
            {
                var item = _inputQueue.Dequeue();
                if (item.entity != playerEntity)
                {
                    tmp.Enqueue(item);
                }
            }
            while (tmp.Count > 0)
            {
                _inputQueue.Enqueue(tmp.Dequeue());
            }
        }

        public int QueueCount => _inputQueue.Count;

        public void Execute()
        {
            while (_inputQueue.Count > 0)
            {
                var (entity, contractId) = _inputQueue.Dequeue();
                // Each request is handled on its own, so one player's request does not depend on
                // another's.
                ProcessSingle(entity, contractId);
            }
        }

        /// <summary>Single-entry path.</summary>
        public void ProcessSingle(GameEntity entity, uint contractId)
        {
            ProcessAbandon(entity, contractId);
        }

        private void ProcessAbandon(GameEntity entity, uint contractId)
        {
                _contracts.Abandon(entity, contractId, null);
        }
    }
}
