/*
 * Keeps one process-wide registry that maps string tags to IAction instances, building an action
 * of the configured default type the first time an unknown tag is asked for. A custom action must
 * be registered with SetupAction before its tag is first fetched, because an existing tag is never
 * replaced. RemoveAction drops and disposes an entry, so the next GetAction for that tag builds a
 * fresh one. SetDefaultActionType only affects tags created afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Communicator.Action
{
    public class ActionManager
    {
        public static ActionManager Instance => mInstance.Value;

        private readonly Dictionary<string, IAction> mActions = new Dictionary<string, IAction>();

        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first reads of Instance still build a
        /// single manager.
        /// </summary>
        private readonly static Lazy<ActionManager> mInstance = new Lazy<ActionManager>(() => new ActionManager());

        private Type mDefaultAction = typeof(RequestCommunicator);

        private ActionManager() {}

        public IAction GetAction(string tag = "default")
        {
            // A null tag shares the "default" entry, so GetAction(null) and GetAction() return the
            // same action.
            tag = tag ?? "default";
            lock (mActions)
            {
                if (!mActions.ContainsKey(tag))
                {
                    mActions.Add(tag, (IAction) Activator.CreateInstance(mDefaultAction));
                }
                return mActions[tag];
            }
        }

        public bool SetupAction(string tag, IAction action)
        {
            // Returns false when the tag already exists, including a tag that GetAction has
            // already filled with a default action.
            if (!mActions.ContainsKey(tag) && action != null)
            {
                mActions.Add(tag, action);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Disposes the removed action (e.g. ends a RequestCommunicator's consumer thread).
        /// </summary>
        public bool RemoveAction(string tag)
        {
            IAction action;
            bool removed;
            lock (mActions)
            {
                removed = mActions.Remove(tag, out action);
            }
            (action as IDisposable)?.Dispose();
            return removed;
        }

        public bool SetDefaultActionType(Type type)
        {
            var b1 = typeof(IAction).IsAssignableFrom(type);
            // GetConstructor with EmptyTypes finds only a public parameterless constructor, which
            // Activator.CreateInstance in GetAction needs.
            var b2 = type.GetConstructor(Type.EmptyTypes) != null;
            if (b1 && b2)
            {
                mDefaultAction = type;
                return true;
            }
            return false;
        }
    }
}
