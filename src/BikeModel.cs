/*
 * Assembles the bike at runtime from meshes copied out of existing game prefabs listed by
 * ModelSpec.Parts. Each part's combined mesh bounds are measured, scaled to the specified size and
 * centred on a holder placed in a named group transform. Materials are cloned and tinted by a tone
 * derived from the part name, through a static cache shared by every bike. Build then adds
 * colliders, the seat, the cargo chest and wheel colliders, and passes the transforms to
 * BikeController.Configure and BikePose.Configure.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PedalBike
{
    internal static class BikeModel
    {
        /// <summary>
        /// Keyed by source material instance ID plus tone, so each tinted clone is made once and
        /// shared by every bike; the cache is never cleared.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        
        internal static Vector3 V(P p) { return new Vector3(p.X, p.Y, p.Z); }

        /// <summary>
        /// Parents without keeping the world pose, so the position is local, and puts the object on
        /// the "piece" layer.
        /// </summary>
        private static GameObject Child(Transform parent, string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.layer = LayerMask.NameToLayer("piece");
            return go;
        }

        /// <summary>
        /// Holder carries the part's position and rotation. Content carries the fitting scale.
        /// Bounds is measured in the source prefab's root space.
        /// </summary>
        private sealed class Fit { internal GameObject Holder; internal Transform Content; internal Bounds Bounds; internal Transform SourceRoot; }
        /// <summary>
        /// Measures every mesh under part.Path in source-root space, then scales Content so those
        /// bounds match part.Size and shifts it so the bounds centre sits at the holder origin. For
        /// example, with bounds x 0.5, Size.X 0.25 and centre y 0.2, the scale is 0.5 and the
        /// offset y is −0.1.
        /// </summary>
        private static Fit Copy(NativePart part, Transform parent)
        {
            GameObject source = BikePlugin.Native(part.Prefab);
            MeshFilter[] meshes = source.transform
                .Find(part.Path)
                .GetComponentsInChildren<MeshFilter>(true);
            Bounds bounds = new Bounds();
            bool found = false;
            foreach (MeshFilter filter in meshes)
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (!filter.sharedMesh || !renderer) continue;
                Matrix4x4 local = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Bounds mesh = filter.sharedMesh.bounds;
                // The bits of i choose each corner's sign per axis; for example, i = 5 gives (+,
                // −, +). All eight corners are encapsulated.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 point = local.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (found) bounds.Encapsulate(point);
                    else { bounds = new Bounds(point, Vector3.zero); found = true; }
                }
            }
            if (!found) throw new InvalidOperationException("Native mesh missing: " + part.Prefab + "/" + part.Path);
            GameObject holder = Child(parent, part.Name, V(part.Position));
            holder.transform.localRotation = Quaternion.Euler(V(part.Rotation));
            GameObject content = Child(holder.transform, "Native visual", Vector3.zero);
            // The 0.001 floor prevents division by zero for a flat mesh.
            Vector3 scale = new Vector3(part.Size.X / Mathf.Max(0.001f, bounds.size.x),
                part.Size.Y / Mathf.Max(0.001f, bounds.size.y), part.Size.Z / Mathf.Max(0.001f, bounds.size.z));
            content.transform.localScale = scale;
            content.transform.localPosition = -Vector3.Scale(bounds.center, scale);
            foreach (MeshFilter filter in meshes)
            {
                MeshRenderer old = filter.GetComponent<MeshRenderer>();
                if (!old || !filter.sharedMesh) continue;
                // Each piece keeps its pose relative to the source root, so pieces stay aligned
                // inside Content.
                Matrix4x4 local = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                GameObject piece = Child(content.transform, filter.name, Vector3.zero);
                piece.transform.localPosition = local.GetColumn(3);
                piece.transform.localRotation = local.rotation; piece.transform.localScale = local.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer renderer = piece.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = Styled(old.sharedMaterials, part.Tone);
                // Headless runs still build every object and collider but draw nothing.
                renderer.enabled = !BikePlugin.Headless;
                renderer.shadowCastingMode = old.shadowCastingMode; renderer.receiveShadows = true;
            }
            return new Fit { Holder = holder, Content = content.transform, Bounds = bounds, SourceRoot = source.transform };
        }

        /// <summary>
        /// Null slots are kept as is. Any tone without its own colour gets the brown-grey default.
        /// Brass and Iron additionally become metallic.
        /// </summary>
        private static Material[] Styled(Material[] source, string tone)
        {
            Material[] result = new Material[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Material material = source[i];
                if (!material) { result[i] = material; continue; }
                string key = material.GetInstanceID() + ":" + tone;
                Material tinted;
                if (!Materials.TryGetValue(key, out tinted))
                {
                    tinted = new Material(material); tinted.name = "PedalBike_" + tone + "_" + material.name;
                    Color color = tone == "Brass" ? new Color(0.64f, 0.39f, 0.17f)
                        : tone == "Leather" ? new Color(0.37f, 0.17f, 0.075f)
                        : tone == "Iron" ? new Color(0.16f, 0.17f, 0.18f)
                        : tone == "Timber" ? new Color(0.85f, 0.65f, 0.39f)
                        : new Color(0.32f, 0.29f, 0.24f);
                    if (tinted.HasProperty("_Color")) tinted.SetColor("_Color", color);
                    if (tone == "Brass" || tone == "Iron")
                    {
                        if (tinted.HasProperty("_Metallic")) tinted.SetFloat("_Metallic", 0.8f);
                        if (tinted.HasProperty("_Glossiness")) tinted.SetFloat("_Glossiness", 0.45f);
                    }
                    Materials[key] = tinted;
                }
                result[i] = tinted;
            }
            return result;
        }

        /// <summary>
        /// Each part's Group must be one of the seven keys below, or the lookup throws. The pedals
        /// sit 180° apart, mirrored through the crank pivot.
        /// </summary>
        internal static GameObject Build(GameObject root, BikeController controller)
        {
            GameObject model = Child(root.transform, "PedalBikeModel", Vector3.zero);
            // The wheel, steering and tyre contact positions must match the offsets that
            // BikeController.Update resets the wheels to, and the wheelbase of 1.9 m, which is 1 + 0.9.
            Transform frontWheel = Child(model.transform, "FrontWheelVisual", new Vector3(0f, 0.48f, 1f)).transform;
            Transform rearWheel = Child(model.transform, "RearWheelVisual", new Vector3(0f, 0.48f, -0.9f)).transform;
            Transform steering = Child(model.transform, "SteeringAssembly", new Vector3(0f, 0.48f, 1f)).transform;
            Transform crank = Child(model.transform, "PedalCrank", V(ModelSpec.CrankPivot)).transform;
            Transform leftPedal = Child(crank, "LeftPedal", new Vector3(-0.26f, 0f, 0.19f)).transform;
            Transform rightPedal = Child(crank, "RightPedal", new Vector3(0.26f, 0f, -0.19f)).transform;
            Dictionary<string, Transform> groups = new Dictionary<string, Transform> {
                { "Body", model.transform }, { "Steering", steering }, { "FrontWheel", frontWheel },
                { "RearWheel", rearWheel }, { "Crank", crank }, { "LeftPedal", leftPedal }, { "RightPedal", rightPedal } };
            foreach (NativePart part in ModelSpec.Parts())
            {
                Fit fit = Copy(part, groups[part.Group]);
                // Only the chest gets a collider sized to the part and a BikeCargo, making it the
                // clickable cargo opening.
                if (part.Name == "Cargo chest body")
                {
                    fit.Holder.AddComponent<BoxCollider>().size = V(part.Size);
                    fit.Holder.AddComponent<BikeCargo>();
                }
            }
            // The frame collider is kept narrow at 0.22 m wide.
            GameObject frameBox = Box(model.transform, "Narrow frame collider", new Vector3(0f, 0.84f, 0f), new Vector3(0.22f, 0.45f, 1.44f));
            GameObject saddleBox = Box(model.transform, "Ride saddle", new Vector3(0f, 1.15f, -0.28f), new Vector3(0.38f, 0.12f, 0.4f));
            // The rider anchor sits under the saddle at the same depth.
            Transform targetAnchor = Child(model.transform, "RiderAnchor", new Vector3(0f, 0.8f, -0.28f)).transform;
            BikeSeat seat = saddleBox.AddComponent<BikeSeat>();
            seat.Configure(targetAnchor);
            // The guards and wheel colliders hang from the root, not the model, at the same wheel
            // offsets.
            Box(root.transform, "Front tyre contact guard", new Vector3(0f, 0.48f, 1f), new Vector3(0.12f, 0.9f, 0.22f));
            Box(root.transform, "Rear tyre contact guard", new Vector3(0f, 0.48f, -0.9f), new Vector3(0.12f, 0.9f, 0.22f));
            WheelCollider front = Wheel(root.transform, "Front tyre contact", new Vector3(0f, 0.48f, 1f));
            WheelCollider rear = Wheel(root.transform, "Rear tyre contact", new Vector3(0f, 0.48f, -0.9f));
            Transform leftGrip = Child(steering, "LeftGrip", V(ModelSpec.LeftGrip)).transform;
            Transform rightGrip = Child(steering, "RightGrip", V(ModelSpec.RightGrip)).transform;
            // The controller receives every moving transform, the seat and the frame collider.
            controller.Configure(front, rear, frontWheel, rearWheel, steering, crank, leftPedal, rightPedal, seat, model.transform,
                frameBox.GetComponent<BoxCollider>());
            root.AddComponent<BikePose>().Configure(controller, leftPedal, rightPedal, leftGrip, rightGrip);
            return model;
        }

        /// <summary>
        /// Each wheel has a 0.46 m radius, a 0.18 m suspension travel and rests halfway along it.
        /// Sideways friction is zeroed too.
        /// </summary>
        private static WheelCollider Wheel(Transform parent, string name, Vector3 position)
        {
            WheelCollider col = Child(parent, name, position).AddComponent<WheelCollider>();
            col.radius = BikeRules.Radius; col.mass = 12f; col.suspensionDistance = 0.18f;
            JointSpring spring = col.suspensionSpring; spring.spring = 18000f; spring.damper = 2400f;
            spring.targetPosition = 0.5f; col.suspensionSpring = spring;
            WheelFrictionCurve curve = col.forwardFriction; curve.extremumSlip = 0.4f;
            curve.extremumValue = 1f; curve.asymptoteSlip = 0.8f; curve.asymptoteValue = 0.65f;
            // A stiffness of zero turns off wheel friction, since BikeCartRig.Drive sets the
            // velocity directly.
            curve.stiffness = 0f; col.forwardFriction = curve;
            curve = col.sidewaysFriction; curve.extremumSlip = 0.2f; curve.extremumValue = 1f;
            curve.asymptoteSlip = 0.5f; curve.asymptoteValue = 0.75f; curve.stiffness = 0f; col.sidewaysFriction = curve;
            // Below 5 m/s the wheel collider uses 8 substeps, and above it 12.
            col.ConfigureVehicleSubsteps(5f, 8, 12);
            return col;
        }
        private static GameObject Box(Transform parent, string name, Vector3 p, Vector3 size)
        {
            GameObject go = Child(parent, name, p); go.AddComponent<BoxCollider>().size = size; return go;
        }
    }

    /// <summary>
    /// Plain float triple used by part data and converted with V.
    /// </summary>
    internal struct P
    {
        public float X;
        public float Y;
        public float Z;
        public P(float x,float y,float z){X=x;Y=y;Z=z;}
    }
    
    /// <summary>
    /// Tone is fixed at construction from the name, and Group defaults to Body.
    /// </summary>
    internal sealed class NativePart
    {
        public string Name;
        public string Prefab;
        public string Path;
        public string Group;
        public string Tone;
        public P Position;
        public P Size;
        public P Rotation;
        public NativePart(string name,string prefab,string path,P position,P size,P rotation,string group="Body")
        {Name=name;Prefab=prefab;Path=path;Position=position;Size=size;Rotation=rotation;Group=group;Tone=Style(name);}
        /// <summary>
        /// Case-sensitive checks run in order and the first match wins. For example, "bronze axle"
        /// is Brass, and "chest guard" is Iron because guard is tested before chest.
        /// </summary>
        private static string Style(string name)
        {
            if(name.Contains("bronze"))return "Brass";
            if(name.Contains("copper") || name.Contains("hub") || name.Contains("rivet")) return "Brass";
            if(name.Contains("cushion") || name.Contains("leather grip"))return "Leather";
            if(name.Contains("guard") || name.Contains("Guard") || name.Contains("shaft") || name.Contains("propeller mount") || name.Contains("stationary") || name.Contains("axle") || name.Contains("bearing"))return "Iron";
            if(name.Contains("infill"))return "Timber"; if(name.Contains("chest") || name.Contains("Deck") || name.Contains("blade"))return "Timber"; return "Frame";
        }
    }
}
