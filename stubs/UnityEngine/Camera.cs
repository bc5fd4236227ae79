// Stand-in for Unity's Camera (with CameraType): a perspective camera
// on its transform, looking along its forward axis. WorldToScreenPoint and WorldToViewportPoint do the
// real perspective projection (screen origin bottom left, z the distance along the view axis); the
// stand-in renderer draws the frame through Camera.main, the enabled camera tagged "MainCamera".
namespace UnityEngine
{
    public enum CameraType
    {
        Game = 1,
        Reflection = 16
    }

    public class Camera : Behaviour
    {
        Matrix4x4? _projection;
        Matrix4x4? _worldToCamera;

        public static Camera main
        {
            get
            {
                foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera.isActiveAndEnabled && camera.gameObject.CompareTag("MainCamera")) return camera;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        // The clear colour of the frame the stand-in renderer draws.
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 1f);
        public CameraType cameraType { get; set; } = CameraType.Game;
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool stereoEnabled => false;

        internal int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        internal int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // The point in camera space: x right, y up, z forward.
        internal Vector3 ToView(Vector3 world)
        {
            return Quaternion.Inverse(transform.rotation) * (world - transform.position);
        }

        // Camera space to viewport (0..1, origin bottom left); z stays the depth.
        internal Vector3 ViewToViewport(Vector3 view)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(view.z) < 1e-6f ? 1e-6f : view.z;
            return new Vector3(view.x / (z * tan * aspect) * 0.5f + 0.5f, view.y / (z * tan) * 0.5f + 0.5f, view.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position) => ViewToViewport(ToView(position));

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // Camera space as the graphics convention has it: looking down -z.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (_worldToCamera.HasValue) return _worldToCamera.Value;
                var inverse = Quaternion.Inverse(transform.rotation);
                var rotation = Matrix4x4.TRS(Vector3.zero, inverse, Vector3.one);
                var translation = Matrix4x4.TRS(-transform.position, Quaternion.identity, Vector3.one);
                return Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, -1f)) * rotation * translation;
            }
            set => _worldToCamera = value;
        }

        public void ResetWorldToCameraMatrix()
        {
            _worldToCamera = null;
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue) return _projection.Value;
                float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float n = nearClipPlane, fa = farClipPlane;
                return new Matrix4x4
                {
                    m00 = f / aspect,
                    m11 = f,
                    m22 = -(fa + n) / (fa - n),
                    m23 = -2f * fa * n / (fa - n),
                    m32 = -1f
                };
            }
            set => _projection = value;
        }

        // Only the water reflection asks for this; the stand-in renders no reflection, so the
        // projection is given back as it is.
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane) => projectionMatrix;

        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            backgroundColor = other.backgroundColor;
            cameraType = other.cameraType;
            targetTexture = other.targetTexture;
            useOcclusionCulling = other.useOcclusionCulling;
            enabled = other.enabled;
            _projection = other._projection;
            _worldToCamera = other._worldToCamera;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }
    }
}
