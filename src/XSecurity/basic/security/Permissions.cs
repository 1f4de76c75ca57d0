/*
 * Groups permissions into one collection per concrete permission type and answers whether any
 * stored permission implies a requested one. Permissions keys its map by the runtime type's full
 * name. add and implies each send a permission to the sub-collection for its own type. On first
 * add that sub-collection comes from the permission's newPermissionCollection, or a
 * PermissionsHash if that returns null. Once an AllPermission has been added, implies answers true
 * for every request. PermissionsEnumerator flattens the per-type sub-collections into one sequence
 * for GetEnumerator.
 */
using System;
using System.Collections;
namespace com.obrefen.basic.security
{
    public sealed class Permissions : PermissionCollection
    {
        public Permissions() 
        {
            permsMap = new Hashtable(11); // default from Sun documentation
            allPermission = null;
        }

        /// <summary>
        /// Throws SecurityException once the collection is read-only. Otherwise the
        /// lookup-or-create and the add run under one lock, so two threads can't create two
        /// sub-collections for the same type.
        /// </summary>
        public override void add(Permission permission)
        {
            if (isReadOnly()) {
                throw new System.Security.SecurityException(
                   "attempt to add a Permission to a readonly Permissions " +
                   "object");
            }

            PermissionCollection pc;
            lock (this) {
                pc = getPermissionCollection(permission, true);
                pc.add(permission);
            }

            // No need to synchronize; it doesn't matter if permission happens
            // not be AllPermission.
            if (permission is AllPermission)
                allPermission = pc;
        }

        public override bool implies(Permission permission)
        {
            // After any AllPermission has been added this answers every query, even for types
            // never added.
            if (allPermission != null)
                return true;

            bool result;
            lock (this) {
                // With createEmpty false, a type that has had no permission added gets null here,
                // and the answer is false; no empty sub-collection is stored.
                PermissionCollection pc =
                    getPermissionCollection(permission, false);
                if (pc != null)
                    result = pc.implies(permission);
                else {
                    result = false;
                }
            }
            return result;
         }

        public override IEnumerator GetEnumerator()
        {
            lock(this){
                // The lock covers only building the enumerator, which then walks the map's live
                // Values view.
                return new PermissionsEnumerator(permsMap.Values.GetEnumerator());
            }
        }

        private IDictionary permsMap;
        private PermissionCollection allPermission;

        private PermissionCollection getPermissionCollection(Permission p, bool createEmpty)
        {
            Type c = p.GetType();
            // Keyed by full type name, so every JMFPermission, whatever its name, lands in the
            // same sub-collection.
            PermissionCollection pc = (PermissionCollection)permsMap[c.FullName];

            if (!createEmpty)
                return pc;
            if (pc == null) {
                pc = p.newPermissionCollection();

                // A type whose newPermissionCollection returns null is stored in a PermissionsHash
                // instead.
                if (pc == null) 
                    pc = new PermissionsHash();

                // Hashtable.Add throws on a duplicate key; this line is reached only when the
                // lookup above found nothing.
                permsMap.Add(c.FullName, pc);
            }
            return pc;
        }
    }

    internal sealed class PermissionsEnumerator : IEnumerator
    {
        private static readonly IEnumerator EMPTY_ENUMERATOR = new EmptyEnumerator();

        private IEnumerator perms, permset;

        public PermissionsEnumerator(IEnumerator e)
        {
            perms = e;
            // Starts on an enumerator that is already empty, so the first MoveNext moves straight
            // to the first sub-collection, and Current before that throws
            // InvalidOperationException.
            permset = EMPTY_ENUMERATOR;
        }

        public bool MoveNext()
        {
            bool result;
            // Loops while the current inner enumerator is spent and another sub-collection
            // remains, so empty sub-collections are skipped; returns false only when both are
            // spent.
            while(!(result = permset.MoveNext()) && perms.MoveNext()){
                PermissionCollection pc = (PermissionCollection)perms.Current;
                permset = pc.GetEnumerator();
            }
            return result;
        }

        public object Current
        {
            get
            {
                return permset.Current;
            }
        }

        public void Reset()
        {
            perms.Reset();
            permset = EMPTY_ENUMERATOR;
        }

        class EmptyEnumerator : IEnumerator
        {
            public bool MoveNext()
            {
                return false;
            }

            public object Current
            {
                get
                {
                    throw new System.InvalidOperationException();
                }
            }

            public void Reset()
            {
            }
        }
    }

    /// <summary>
    /// Fallback collection that stores each permission as both key and value, so permissions equal
    /// by their Equals and GetHashCode collapse into one entry.
    /// </summary>
    internal sealed class PermissionsHash : PermissionCollection
    {
        public PermissionsHash()
        {
            permsMap = new Hashtable(11);  // default Sun documentation value
        }

        private IDictionary permsMap;

        public override void add(Permission permission)
        {
            lock(this){
                permsMap[permission] = permission;
            }
        }

        public override bool implies(Permission permission)
        {
            lock(this){
                // Tries an exact key match first; otherwise a linear scan asks each stored
                // permission whether it implies the request, one implies call per entry.
                var p = (Permission)permsMap[permission];
                if(p == null){
                    // Oh well, it wasn't in our dictionary.  Maybe our map can
                    // imply the permission.
                    foreach (Permission pp in permsMap.Values)
                    {
                        if(pp.implies(permission))
                            return true;
                    }
                    return false;
                }
                return true;
            }
        }

        public override IEnumerator GetEnumerator()
        {
            lock(this){
                return permsMap.Values.GetEnumerator();
            }
        }
    }
}
