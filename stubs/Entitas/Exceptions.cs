// Stand-in for the Entitas library: the errors an entity raises when it is used against its rules.
using System;

namespace Entitas
{
    /// <summary>
    /// Entitas builds each message from a message and a hint; these texts are this stub's own.
    /// </summary>
    public class EntitasException : Exception
    {
        public EntitasException(string message) : base(message)
        {
        }
    }

    public class EntityAlreadyHasComponentException : EntitasException
    {
        public EntityAlreadyHasComponentException(int index, string name)
            : base($"Entity already has a component at index {index} ({name}).")
        {
        }
    }

    public class EntityDoesNotHaveComponentException : EntitasException
    {
        public EntityDoesNotHaveComponentException(int index, string name)
            : base($"Entity does not have a component at index {index} ({name}).")
        {
        }
    }

    public class EntityIsNotEnabledException : EntitasException
    {
        public EntityIsNotEnabledException(string action)
            : base($"Cannot {action}: the entity has been destroyed.")
        {
        }
    }
}
