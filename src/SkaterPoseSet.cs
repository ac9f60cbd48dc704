/*
 * Holds the skater's eleven stances as a ScriptableObject, and Get returns the pose for an index
 * into Names. Load reads the asset from Resources; if there is none, it builds an in-memory
 * instance filled by ResetToDefaults. Reset and OnEnable refill the same defaults for a new asset
 * or for one whose stand pose is null.
 */
using UnityEngine;
// The skater's stances as an editable asset (the "SkaterPoses" asset in
// Resources). When no asset is found, a fresh set with default values is used.
namespace Skate {

	[CreateAssetMenu(fileName = "SkaterPoses", menuName = "Skate/Skater Poses")]
	public class SkaterPoseSet : ScriptableObject
	{
		public PoseValues stand, turnLeft, turnRight, pop, airOpen, airTuck, landing;
		public PoseValues grindLeft, grindCenter, grindRight, bail;

		// Row order must match Names.
		public PoseValues Get(int i)
		{
			switch (i)
			{
				case 0: return stand;     case 1: return turnLeft;   case 2: return turnRight;
				case 3: return pop;       case 4: return airOpen;    case 5: return airTuck;
				case 6: return landing;   case 7: return grindLeft;  case 8: return grindCenter;
				case 9: return grindRight;
				// Any index outside 0..9 lands here, so Get(10), Get(-1) or Get(99) all return
				// bail.
				default: return bail;
			}
		}

		/// <summary>
		/// Names[i] labels Get(i), so both must keep the same order. There are eleven entries, and
		/// index 10 reaches the default branch.
		/// </summary>
		public static readonly string[] Names = {
			"Stand (rolling)", "Turn left", "Turn right",
			"Pop (crouch before the jump)",
			"Air, going up", "Air, tucked",
			"Landing",
			"Grind: falling left (balance -1)", "Grind: centred", "Grind: falling right (balance +1)",
			"Bail"
		};

		void Reset() { ResetToDefaults(); }

		/// <summary>
		/// Only stand is tested. An asset with stand set but another pose null is left as it is,
		/// while a null stand makes ResetToDefaults overwrite all eleven poses.
		/// </summary>
		void OnEnable()
		{
			// Assets created before a pose existed come up with null values.
			if (stand == null) ResetToDefaults();
		}

		/// <summary>
		/// Overwrites every pose and discards any edits.
		/// </summary>
		public void ResetToDefaults()
		{
			stand      = new PoseValues(0.18f, 0.10f, 0, -0.55f, -0.55f, 0, 0, -0.40f, 0.10f);
			turnRight  = new PoseValues(0.40f, 0.20f, -0.30f, 0.50f, -0.80f, 0.30f, -0.10f, -0.25f, 0.10f);
			// turnRight must be assigned before this line, because turnLeft is built from it;
			// grindLeft depends on grindRight in the same way.
			turnLeft   = turnRight.Mirrored();
			pop        = new PoseValues(1.0f, 0.15f, 0, -0.6f, -0.6f, -0.4f, -0.4f, -0.55f, 0.12f);
			airOpen    = new PoseValues(0.2f, 0.05f, 0, 0.5f, 0.5f, 0.2f, 0.2f, -0.1f, 0.1f);
			airTuck    = new PoseValues(0.8f, 0.2f, 0, -0.1f, -0.1f, 0.4f, 0.4f, -0.45f, 0.14f);
			landing    = new PoseValues(1.0f, 0.2f, 0, 0.05f, 0.05f, 0.2f, 0.2f, -0.3f, 0.14f);
			grindCenter  = new PoseValues(0.55f, 0.10f, 0, 0.10f, 0.10f, 0, 0, -0.08f, 0.12f);
			grindRight   = new PoseValues(0.8f, 0.1f, 0.4f, 0.85f, -0.85f, 0, 0, -0.08f, 0.14f);
			grindLeft    = grindRight.Mirrored();
			bail         = new PoseValues(0.6f, 0.3f, 0, -0.5f, -0.5f, 0.5f, 0.5f, -0.7f, 0.12f);
		}

		public static SkaterPoseSet Load()
		{
			var s = Resources.Load<SkaterPoseSet>("SkaterPoses");
			// The fallback is a new runtime instance, not a project asset, and each call without
			// the asset creates another one.
			if (s == null) { s = CreateInstance<SkaterPoseSet>(); s.ResetToDefaults(); }
			return s;
		}
	}

}
