using UnityEngine;

namespace Skate
{
    public static class SkaterFactory
    {
        const float CharacterHeight = 1.75f;
        const float BoardScale = 1.15f;

        public static GameObject Create(Vector3 position, Quaternion rotation,
            Material deckMaterial = null, Material bodyMaterial = null, GameObject character = null, GameObject board = null)
        {
            var go = new GameObject("Skater");
            go.transform.SetPositionAndRotation(position, rotation);

            // Root rigidbody sits at the feet and is the physics anchor.
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 3f;
            // Rotation is frozen so the sphere never rolls or tips the skater. Orientation is left
            // entirely to scripts.
            rb.constraints = RigidbodyConstraints.FreezeRotation;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

            // Collider lifted so its bottom touches the feet; frictionless and without bounce.
            var col = go.AddComponent<SphereCollider>();
            col.radius = 0.35f;
            // The centre is raised by the radius, so the sphere's bottom sits at the root, which
            // is foot level.
            col.center = new Vector3(0f, 0.35f, 0f);
            // With Minimum combine, the lower value of the two surfaces wins. Friction and bounce
            // are therefore zero on any ground material.
            col.sharedMaterial = new PhysicsMaterial("SkaterSlick")
            {
                dynamicFriction = 0f, staticFriction = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum, bounciness = 0f,
                bounceCombine = PhysicsMaterialCombine.Minimum,
            };

            // Used by the primitive deck. BoardModel overwrites it through its out parameter.
            float footY = 0.15f; // board height above the feet

            // The board is built first because its deck top becomes the foot height handed to the
            // character.
            var deck = board != null ? BoardModel(go.transform, board, out footY)
                                     : Visual(go.transform, "Deck", PrimitiveType.Cube, new Vector3(0f, 0.12f, 0f), new Vector3(0.4f, 0.06f, 1.4f), deckMaterial);
            var body = character != null ? CharacterBody(go.transform, character, footY)
                                         : Visual(go.transform, "Body", PrimitiveType.Capsule, new Vector3(0f, 1.0f, 0f), new Vector3(0.5f, 0.8f, 0.5f), bodyMaterial);

            // Added after the board is built, so BoardModel's lookup of the controller finds none.
            // SkateboardModel.Update looks it up in the parent later.
            go.AddComponent<SkateController>();
            var tricks = go.AddComponent<TrickSystem>();
            tricks.deck = deck;
            tricks.body = body;

            // A rigged character is posed by SkaterPose instead of being dropped by the trick system.
            if (character != null)
            {
                // A rigged body must not be moved by trick drops, because SkaterPose places it
                // from the feet.
                tricks.bailDrop = 0f;
                tricks.grabDrop = 0f;
                var pose = body.gameObject.AddComponent<SkaterPose>();
                pose.controller = go.GetComponent<SkateController>();
                pose.tricks = tricks;
                pose.footHeight = footY;
            }
            return go;
        }

        /// <summary>
        /// Drops a rigged human model onto the board.
        /// The model is scaled to standing height with its lowest point at foot height,
        /// and its animators are switched off.
        /// </summary>
        static Transform CharacterBody(Transform parent, GameObject prefab, float footY)
        {
            var body = new GameObject("Body").transform;
            body.SetParent(parent, false);

            // Outer level is the posed body, inner level the fixed yaw sideways on the board.
            var stance = new GameObject("Stance").transform;
            stance.SetParent(body, false);
            // Turns the character sideways on the board.
            stance.localRotation = Quaternion.Euler(0f, 90f, 0f);

            var model = Object.Instantiate(prefab, stance);
            model.name = "Character";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one;

            // No clips drive it at runtime: the pose is posed directly (SkaterPose) so it can
            // lean, bend and land from the rider's own state.
            foreach (var anim in model.GetComponentsInChildren<Animator>())
            {
                anim.applyRootMotion = false;
                anim.enabled = false;
            }

            // Source units vary; scale by the mesh so its lowest point sits at foot height.
            var skinned = model.GetComponentsInChildren<SkinnedMeshRenderer>();
            Bounds b = default;
            bool first = true;
            foreach (var s in skinned)
            {
                // s.bounds is world-space and is measured here with the model at unit scale.
                s.updateWhenOffscreen = true;
                if (first) { b = s.bounds; first = false; } else b.Encapsulate(s.bounds);
            }
            if (!first && b.size.y > 0.01f)
            {
                // Example: a mesh 175 units tall gives k = 1.75 / 175 = 0.01.
                float k = CharacterHeight / b.size.y;
                model.transform.localScale = Vector3.one * k;
                // The lowest point's height above the body, measured on world y, is scaled by k
                // and subtracted. This leaves the lowest point at footY.
                model.transform.localPosition = new Vector3(0f, footY - (b.min.y - body.position.y) * k, 0f);
            }
            return body;
        }

        /// <summary>
        /// Places the rigged skateboard on the rider: the wheels spin and the deck sits
        /// under the feet.
        /// </summary>
        static Transform BoardModel(Transform parent, GameObject prefab, out float deckTop)
        {
            var deck = new GameObject("Deck").transform;
            deck.SetParent(parent, false);

            // The root stays put; the yaw fix and the wheel spin each live in their own child.
            var level = new GameObject("Yaw").transform;
            level.SetParent(deck, false);
            // Noses forward. The wheel axle stays about local z, so the spin is unaffected.
            level.localRotation = Quaternion.Euler(0f, -90f, 0f);

            var board = Object.Instantiate(prefab, level);
            board.name = "Skateboard";
            board.transform.localScale = Vector3.one * BoardScale;
            board.transform.localRotation = Quaternion.identity;

            // Only the root sphere should collide. Destroy is deferred in play mode;
            // DestroyImmediate is used in edit mode, where Destroy cannot run.
            foreach (var col in board.GetComponentsInChildren<Collider>())
            {
                if (Application.isPlaying) Object.Destroy(col);
                else Object.DestroyImmediate(col);
            }

            var model = board.AddComponent<SkateboardModel>();
            model.controller = parent.GetComponent<Skate.SkateController>();
            // Awake has normally run this already, so it returns early. Either way DeckCenter and
            // DeckTop are set before they are read below.
            model.Analyse();

            // Deck centred under the skater's feet.
            board.transform.localPosition = -model.DeckCenter * BoardScale;
            deck.localPosition = new Vector3(0f, model.DeckCenter.y * BoardScale, 0f);

            // Relative to the board origin, which sits at foot level after the shifts above. The
            // character's soles rest at this height.
            deckTop = model.DeckTop * BoardScale;
            return deck;
        }

        static Transform Visual(Transform parent, string name, PrimitiveType type, Vector3 localPos, Vector3 scale, Material material)
        {
            var v = GameObject.CreatePrimitive(type);
            v.name = name;
            // Pure visual: strip any collider the primitive comes with so it can't ram the deck.
            var c = v.GetComponent<Collider>();
            // Same reason as for the board colliders: the sphere on the root is the only collider.
            if (Application.isPlaying) Object.Destroy(c);
            else Object.DestroyImmediate(c);
            v.transform.SetParent(parent, false);
            v.transform.localPosition = localPos;
            v.transform.localScale = scale;
            if (material != null) v.GetComponent<Renderer>().sharedMaterial = material;
            return v.transform;
        }
    }
}
