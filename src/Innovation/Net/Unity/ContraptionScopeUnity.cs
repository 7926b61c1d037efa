using System.Collections.Generic;
using UnityEngine;

namespace Innovation.Net.Unity
{
    /// <summary>
    /// Resolving the capability objects of the current contraption.
    /// </summary>
    public static class ContraptionScopeUnity
    {
        /// <summary>
        /// Resolves a module of type <typeparamref name="T"/> for the contraption
        /// currently in scope. Returns null when none is found.
        /// </summary>
        public static T FindOnCurrent<T>() where T : class
        {
            // This reads the Contraption stack, which is separate from the INContraption stack
            // that FindInBehaviours reads.
            return FindOn<T>(ContraptionScope<Contraption>.Current);
        }

        /// <summary>
        /// Resolve a module from a concrete owner object: the owner itself, then the
        /// behaviours of the scoped contraption when the owner is a contraption, then
        /// the owner's children. Non-contraption owners finally fall back to the
        /// scoped or singleton contraption's behaviours.
        /// </summary>
        public static T FindOn<T>(object owner) where T : class
        {
            if (owner == null)
                return null;

            T direct = owner as T;
            if (direct != null)
                return direct;

            Contraption contraption = owner as Contraption;
            if (contraption != null)
            {
                // This searches the behaviours of the scoped or singleton INContraption, which
                // need not be this owner.
                T fromBehaviours = FindInBehaviours<T>();
                if (fromBehaviours != null)
                    return fromBehaviours;
            }

            Component component = owner as Component;
            if (component != null)
            {
                // Passing true includes inactive children in the search.
                T inChildren = component.GetComponentInChildren<T>(true);
                if (inChildren != null)
                    return inChildren;
            }

            // A contraption owner already had the behaviours searched above, so it gets null here
            // instead of a second search.
            return contraption == null ? FindInBehaviours<T>() : null;
        }

        /// <summary>First module of that type among the scoped or singleton contraption's behaviours.</summary>
        private static T FindInBehaviours<T>() where T : class
        {
            INContraption contraption = ContraptionScope<INContraption>.Current;
            if (contraption == null)
                contraption = INContraption.Instance;
            if (contraption == null)
                return null;

            List<INBehaviour> behaviours = contraption.GetBehaviours();
            if (behaviours == null)
                return null;

            // The first match in list order wins.
            for (int i = 0; i < behaviours.Count; i++)
            {
                T match = behaviours[i] as T;
                if (match != null)
                    return match;
            }
            return null;
        }
    }
}
