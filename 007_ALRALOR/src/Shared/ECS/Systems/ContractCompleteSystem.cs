/*
 * Processes queued contract-completion requests by asking the lifecycle system to collect the
 * contract, then does follow-up work for tutorial players. Requests run in arrival order on
 * Execute, or immediately through ProcessSingle. The tutorial flag is read before Collect, so the
 * regeneration decision reflects the player's state before collection rather than after it. The
 * optional callback runs only after a successful collect.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// ContractCompleteSystem.
    ///
    /// Drains queued complete requests → for each pending request:
    ///   1. Delegate collection to ContractLifecycleSystem.Collect
    ///   2. For a player in the tutorial who is docked, regenerate station offers
    ///   3. Invoke the optional durable-moment callback
    /// </summary>
    public sealed class ContractCompleteSystem : Entitas.IExecuteSystem, Entitas.ISystem
    {
        /// <summary>
        /// Generator used to rebuild a docked tutorial player's station offers after collection,
        /// also exposed internally through GenerationStub.
        /// </summary>
        private readonly ContractGenerationSystemStub _generationStub;
        // Optional callback invoked after a contract has been collected.
        private readonly Action<GameEntity> _durableMoment;
        private readonly ContractLifecycleSystem _contracts;
        private readonly Queue<(GameEntity entity, uint contractId, double serverNowMs)> _inputQueue = new Queue<(GameEntity, uint, double)>();

        public ContractCompleteSystem(
            IClientErrorSink errorSink,
            ContractGenerationSystemStub generationStub,
            SectorAddressResolver addressResolver,
            Action<GameEntity> durableMoment = null,
            ContractLifecycleSystem contracts = null)
        {
            _generationStub = generationStub;
            // The resolver is only checked here and passed to the default lifecycle, and it is not
            // stored.
            if (addressResolver == null) throw new ArgumentNullException(nameof(addressResolver));
            _durableMoment = durableMoment;
            // When no lifecycle instance is injected, a default one is built with the resolver and
            // the error sink.
            _contracts = contracts ?? new ContractLifecycleSystem(
                null, addressResolver, errorSink, null);
        }

        internal ContractGenerationSystemStub GenerationStub => _generationStub;

        public void EnqueueRequest(GameEntity playerEntity, uint contractId, double serverNowMs)
        {
            _inputQueue.Enqueue((playerEntity, contractId, serverNowMs));
        }

        /// <summary>Remove queued requests for an entity.</summary>
        public void RemoveRequestsForEntity(GameEntity playerEntity)
        {
            // Filters out the entity's pending requests and keeps the rest in queue order.
            var tmp = new Queue<(GameEntity entity, uint contractId, double serverNowMs)>();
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
                var (entity, contractId, serverNowMs) = _inputQueue.Dequeue();
                ProcessSingle(entity, contractId, serverNowMs);
            }
        }

        /// <summary>Single-entry path.</summary>
        public void ProcessSingle(GameEntity entity, uint contractId, double serverNowMs)
        {
            ProcessComplete(entity, contractId, serverNowMs);
        }

        private void ProcessComplete(GameEntity entity, uint contractId, double serverNowMs)
        {
            var wasFtueStarter = entity.hasIsInFtue;
            // A failed collect returns early, with no offer regeneration and no callback.
            if (!_contracts.Collect(entity, contractId, serverNowMs))
            {
                return;
            }

            if (wasFtueStarter && entity.hasLocationContext &&
                entity.locationContext.State == LocationState.Docked)
            {
                // Offers are regenerated for the station id of the player's current docked
                // location.
                _generationStub.GenerateForStation(entity, entity.locationContext.StationIdOrZero,
                    serverNowMs);
            }

            // Called only after a successful collect, and skipped when no callback was given.
            _durableMoment?.Invoke(entity);
        }
    }
}
