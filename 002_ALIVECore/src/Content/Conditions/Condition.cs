using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Ids;

namespace ALIVE.Core.Content.Conditions
{
    /// <summary>
    /// One node of a condition tree, as its author wrote it.
    ///
    /// NodeKind says what the node is. For a combinator, Children holds the
    /// operands and TestType is null. For a test, TestType is the test's
    /// name, Children is empty, and Args holds the test's arguments in
    /// whatever C# type the parameter is. References within the arguments
    /// are AliveId values, so a tool finds every use of an ID through
    /// References() rather than by string search.
    ///
    /// Nothing here checks whether an id exists.
    /// </summary>
    public sealed class Condition
    {
        /// <summary>
        /// The only constructor is private, so every node comes from Combinator or Test and keeps
        /// the shape the class comment describes.
        /// </summary>
        Condition(ConditionNodeKind nodeKind, IReadOnlyList<Condition> children, string testType, IReadOnlyDictionary<string, object> args)
        {
            NodeKind = nodeKind;
            Children = children;
            TestType = testType;
            Args = args;
        }

        public ConditionNodeKind NodeKind { get; }
        public IReadOnlyList<Condition> Children { get; }
        public string TestType { get; }
        public IReadOnlyDictionary<string, object> Args { get; }

        /// <summary>Every entity this condition (and any it contains) refers to.</summary>
        public IEnumerable<KeyValuePair<string, AliveId>> References()
        {
            // Only an argument whose value is itself an AliveId is yielded, keyed by the
            // argument's name (for example "quest").
            foreach (KeyValuePair<string, object> arg in Args) if (arg.Value is AliveId id) yield return new KeyValuePair<string, AliveId>(arg.Key, id);
            // A node's own references come before those of its children, depth first in child
            // order.
            foreach (KeyValuePair<string, AliveId> r in Children.SelectMany(c => c.References())) yield return r;
        }

        /// <summary>
        /// Combinators share this one empty map, so Args is never null and References() can
        /// enumerate it without a check.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, object> NoArgs = new Dictionary<string, object>(StringComparer.Ordinal);

        internal static Condition Combinator(ConditionNodeKind kind, IReadOnlyList<Condition> children)
            => new Condition(kind, children, null, NoArgs);

        /// <summary>
        /// A test gets an empty child array, which is where the recursion in References() stops.
        /// </summary>
        internal static Condition Test(string type, IReadOnlyDictionary<string, object> args)
            => new Condition(ConditionNodeKind.Test, Array.Empty<Condition>(), type, args);
    }
}
