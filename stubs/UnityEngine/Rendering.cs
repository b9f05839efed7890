// Stand-in for the Unity engine: cameras, renderers, meshes with blend shapes, the humanoid Animator and textures.
// Nothing is drawn; each keeps the state that the code sets and reads.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { SolidColor }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum AnimatorUpdateMode { AnimatePhysics }
    public enum AnimatorCullingMode { AlwaysAnimate }

    public enum HumanBodyBones
    {
        Chest, UpperChest, Head, LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first enabled camera tagged "MainCamera" in the scene.
        /// </summary>
        public static Camera main => Engine.Objects.Where(item => item.activeInHierarchy && item.tag == "MainCamera")
            .SelectMany(item => item.components.OfType<Camera>()).FirstOrDefault(camera => camera.enabled);

        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// The viewport rect in screen pixels, origin at the bottom-left.
        /// </summary>
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);

        public void CopyFrom(Camera other)
        {
            depth = other.depth;
            rect = other.rect;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            fieldOfView = other.fieldOfView;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Dictionary<int, float> weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out var value) ? value : 0f;

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (SkinnedMeshRenderer)base.CloneFor(owner);
            copy.weights = new Dictionary<int, float>(weights);
            return copy;
        }
    }

    public sealed class Mesh : Object
    {
        readonly List<string> blendShapes = new List<string>();
        public int blendShapeCount => blendShapes.Count;
        public string GetBlendShapeName(int index) => blendShapes[index];

        /// <summary>
        /// Only the shape name is kept here; the frame weight and delta arrays are ignored, whereas
        /// Unity stores each frame's vertex, normal and tangent deltas on the mesh.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (!blendShapes.Contains(shapeName)) blendShapes.Add(shapeName);
        }
    }

    public sealed class Avatar : Object
    {
        public bool isHuman { get; internal set; }
    }

    public struct HumanDescription { }

    public static class AvatarBuilder
    {
        /// <summary>
        /// The GameObject and description are ignored and every result is human, whereas Unity
        /// builds the avatar's bone mapping from the description.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription) => new Avatar { isHuman = true };
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        /// <summary>
        /// A humanoid avatar's bone is the descendant named after it.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => avatar != null && avatar.isHuman
            ? gameObject.Hierarchy().Skip(1).FirstOrDefault(item => item.name == bone.ToString())?.transform
            : null;
    }

    /// <summary>
    /// Nothing is rendered, so the pixels are not kept.
    /// </summary>
    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public FilterMode filterMode { get; set; }
        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
