using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Shops;

namespace ALIVE.Core.Content.Pricing
{
	/// <summary>One named modifier on prices.</summary>
	public sealed class PriceRule : ContentDefinition
	{
		/// <summary>
		/// Internal. PriceRuleReader calls it only once every field has passed. So Priority is 0 to
		/// 1000, Ceiling is above Floor, Value is whole unless Op is Multiply, and Group is null
		/// whenever Stacking is Stack.
		/// </summary>
		internal PriceRule(ContentEnvelope envelope, PriceDirection direction, ItemSelector target,
			Condition? conditions, PriceOp op, double value, int priority, PriceStacking stacking,
			string? group, long floor, long? ceiling, string? displayLabel)
			: base(envelope)
		{
			Direction = direction;
			Target = target;
			Conditions = conditions;
			Op = op;
			Value = value;
			Priority = priority;
			Stacking = stacking;
			Group = group;
			// Floor is 0 to 1000000000000, and 1 when the file leaves it out.
			Floor = floor;
			Ceiling = ceiling;
			DisplayLabel = displayLabel;
		}

		/// <summary>Which trades it touches.</summary>
		public PriceDirection Direction { get; }

		/// <summary>Which priced things it matches.</summary>
		public ItemSelector Target { get; }

		/// <summary>What must be true of the item, the NPC and the player, or null.</summary>
		public Condition? Conditions { get; }

		/// <summary>How it changes the price.</summary>
		public PriceOp Op { get; }

		/// <summary>The multiplier when <see cref="Op"/> is multiply, otherwise a whole amount in the priced unit.</summary>
		public double Value { get; }

		/// <summary>Where it sits in the order rules layer, 0 to 1000.</summary>
		public int Priority { get; }

		/// <summary>How it combines with the other rules that matched.</summary>
		public PriceStacking Stacking { get; }

		/// <summary>Which rules it competes with, when stacked by group or highest_only.</summary>
		public string? Group { get; }

		/// <summary>The lowest price the result may be. 1 keeps a trade real rather than a no-op.</summary>
		public long Floor { get; }

		/// <summary>The highest the result may be, or null for no ceiling beyond the magnitude guard.</summary>
		public long? Ceiling { get; }

		/// <summary>How this change is labelled, or null.</summary>
		public string? DisplayLabel { get; }
	}
}
