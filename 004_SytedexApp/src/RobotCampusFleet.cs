/*
 * Spawns up to three robots built from primitive parts at clear navmesh points, then drives each
 * between a fixed set of campus stops. Each Update first tries one spawn, then for every robot
 * adds up distance travelled, halts it while the player is close, picks a new stop after a pause,
 * and animates limbs or wheels from the agent's velocity. Awake has to run before any spawn,
 * because it creates the materials, the optional rounded cube mesh and the shared path object.
 * OnDestroy destroys every material that Paint made.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Rendering = UnityEngine.Rendering;

namespace Sytedex.App {
  public sealed class RobotCampusFleet : MonoBehaviour {
    /// <summary>
    /// Earliest time for the next spawn attempt; it is pushed one second ahead on every attempt,
    /// whether or not the spawn succeeds.
    /// </summary>
    float _retryAt;
    readonly List<Robot> _robots = new();
    readonly List<Material> _materials = new();
    /// <summary>
    /// Anchor points for destinations; ChooseDestination snaps each one to a clear navmesh point
    /// before using it.
    /// </summary>
    readonly Vector3[] _stops = { new(0, 0, -10.7f), new(-12, 0, -10.7f), new(12, 0, -10.7f), new(-17, 0, -5), new(-17, 0, 6), new(-17, 0, 16), new(18, 0, -4), new(18, 0, 6), new(18, 0, 16), new(0, 0, 21), new(10, 0, 21) };
    Material _ink, _metal, _ivory, _cyan, _amber, _rubber, _lens;
    Mesh _block;
    NavMeshPath _path;
    DesktopThirdPersonController _player;

    public int RobotCount => _robots.Count;
    /// <summary>
    /// Builds a new array on each read, in spawn order, so entry k is robot k.
    /// </summary>
    public float[] TravelDistances => _robots.Select(r => r.Distance).ToArray();
    public Transform[] RobotTransforms => _robots.Select(r => r.Root).ToArray();

    public static void EnsureInstalled() {
      if (FindFirstObjectByType<RobotCampusFleet>() == null)
        new GameObject("Autonomous Robot Fleet").AddComponent<RobotCampusFleet>();
    }

    void Awake() {
      _path = new();
      _player = FindFirstObjectByType<DesktopThirdPersonController>();
      // Can be null; Part then keeps the default cube mesh.
      _block = Resources.FindObjectsOfTypeAll<Mesh>().FirstOrDefault(m => m.name == "RoundedBlock");
      _ink = Paint("Robot graphite", new(.055f, .1f, .14f), .55f, .35f);
      _metal = Paint("Robot brushed alloy", new(.33f, .43f, .48f), .8f, .35f);
      _ivory = Paint("Robot porcelain", new(.88f, .9f, .82f), .25f, .43f);
      _cyan = Paint("Robot aqua enamel", new(.03f, .64f, .63f), .3f, .5f);
      _amber = Paint("Robot safety amber", new(1, .57f, .12f), .2f, .4f);
      _rubber = Paint("Robot tire rubber", new(.035f, .04f, .047f), 0, .2f);
      _lens = Paint("Robot optic", new(.2f, .93f, 1), .2f, .6f);
      // The URP Lit shader only applies _EmissionColor when this keyword is enabled.
      _lens.EnableKeyword("_EMISSION");
      _lens.SetColor("_EmissionColor", new Color(.08f, .8f, 1) * 1.8f);
    }

    void Update() {
      // While paused, nothing spawns, moves, accumulates distance or animates.
      if (Time.timeScale <= 0) return;
      // The current count doubles as the kind index (0 patrol, 1 courier, 2 humanoid), and each
      // kind has its own seed. In the shown code the list only grows, so at most three robots ever
      // exist.
      if (_robots.Count < 3 && Time.time >= _retryAt) {
        _retryAt = Time.time + 1;
        Vector3[] seeds = { new(-17, 0, -8), new(18, 0, -7), new(8, 0, 21) };
        int k = _robots.Count;
        if (FindClearPoint(seeds[k], out var point)) CreateRobot(k, point);
      }

      var player = _player;
      foreach (var r in _robots) {
        // A robot that is off the navmesh also gets no distance update and no animation this
        // frame.
        if (!r.Agent.isOnNavMesh) continue;
        Vector3 p = r.Root.position;
        r.Distance += Vector3.Distance(r.Previous, p);
        r.Previous = p;
        // The Unity null test makes a missing or destroyed player count as absent.
        bool yield = player && Vector3.Distance(player.transform.position, p) < 1.25f;
        r.Agent.isStopped = yield;
        // Arrived means no path is pending and either there is no path or less than 0.5 units
        // remain.
        if (!yield && !r.Agent.pathPending && (!r.Agent.hasPath || r.Agent.remainingDistance < .5f)) {
          // Only on the first arrival frame: the path is cleared and a staggered wait is set, e.g.
          // robot index 2 waits 2 + 2 × 0.7 = 3.4 s. Later frames find no path and just wait.
          if (r.Agent.hasPath) { r.Agent.ResetPath(); r.WaitUntil = Time.time + 2 + _robots.IndexOf(r) * .7f; }
          // If ChooseDestination finds nothing, it sets another 2 s wait itself.
          if (Time.time >= r.WaitUntil) ChooseDestination(r);
        }
        Animate(r);
      }
    }

    bool FindClearPoint(Vector3 anchor, out Vector3 result) {
      for (int i = 0; i < 12; i++) {
        // Integer division i/4 gives radius 0 for tries 0–3, 0.8 for 4–7 and 1.6 for 8–11, so the
        // first four tries all sample the anchor itself. Steps of 2.4 rad spread the later tries
        // around the ring.
        Vector3 offset = new(Mathf.Cos(i * 2.4f), 0, Mathf.Sin(i * 2.4f)); offset*=(i/4)*.8f;
        // Snaps to the navmesh within 2 units, then rejects the point if a 0.3-radius capsule from
        // 0.4 to 1.2 above it hits any non-trigger collider on a layer other than layer 2 (mask
        // ~4).
        if (NavMesh.SamplePosition(anchor + offset, out var hit, 2, NavMesh.AllAreas) && !Physics.CheckCapsule(hit.position + Vector3.up * .4f, hit.position + Vector3.up * 1.2f, .3f, ~4, QueryTriggerInteraction.Ignore)) { result = hit.position; return true; }
      }
      result = default; return false;
    }

    void ChooseDestination(Robot robot) {
      // The starting stop rotates with robot index and shifts by one every 8 s. E.g. robot 1 at
      // time 20 gives (3 + 2) % 11 = 5.
      int start = (_robots.IndexOf(robot) * 3 + Mathf.FloorToInt(Time.time / 8)) % _stops.Length;
      for (int i = 0; i < _stops.Length; i++) {
        int index = (start + i) % _stops.Length;
        // Skips the previous goal and any stop within 3 units, so the robot never picks where it
        // already is.
        if (index == robot.LastGoal || Vector3.Distance(robot.Root.position, _stops[index]) < 3) continue;
        // Accepts only complete paths. _path is a scratch object reused for every robot.
        if (FindClearPoint(_stops[index], out var goal) && NavMesh.CalculatePath(robot.Root.position, goal, robot.Agent.areaMask, _path) && _path.status == NavMeshPathStatus.PathComplete) { robot.Agent.SetDestination(goal); robot.LastGoal = index; return; }
      }
      // No reachable stop was found, so it tries again after 2 s.
      robot.WaitUntil = Time.time + 2;
    }

    void CreateRobot(int kind, Vector3 position) {
      string[] names = { "Patrol automaton", "Courier droid", "Campus humanoid" };
      var go = new GameObject(names[kind]); go.transform.SetParent(transform, false); go.transform.position = position;
      // Phase is offset by kind so the robots' gaits start out of step.
      var robot = new Robot { Kind = names[kind], Root = go.transform, Previous = position, Phase = kind * 1.8f };
      robot.Body = Pivot(go.transform, "Body", Vector3.zero);
      // Kind 1 becomes the wheeled droid; kinds 0 and 2 are bipeds, with kind 0 getting the guard
      // variant.
      if (kind == 1) BuildDroid(robot); else BuildBiped(robot, kind == 0);
      // Parts have no colliders (Part removes them), so only this agent represents the robot in
      // navigation.
      robot.Agent = go.AddComponent<NavMeshAgent>();
      // Per-kind tuning: the guard is wider, the courier is shorter and faster, and avoidance
      // priority rises with kind.
      robot.Agent.radius = kind == 0 ? .38f : .3f; robot.Agent.height = kind == 1 ? 1.1f : 1.65f; robot.Agent.speed = kind == 1 ? 1.6f : 1.15f; robot.Agent.acceleration = 3.5f; robot.Agent.angularSpeed = 150; robot.Agent.stoppingDistance = .35f; robot.Agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance; robot.Agent.avoidancePriority = 65 + kind * 5;
      // Choosing a destination right away means a new robot starts moving without waiting for the
      // arrival branch in Update.
      _robots.Add(robot); ChooseDestination(robot); Debug.Log($"[Sytedex][Robots] spawned {robot.Kind} at {position}");
    }

    /// <summary>
    /// Limbs hang from pivot transforms placed at hips and shoulders, so Animate only has to rotate
    /// the pivots. The guard flag picks amber, a wider chest, shoulders and helmet, and a blaster;
    /// otherwise the robot gets a wrist tablet.
    /// </summary>
    void BuildBiped(Robot r, bool guard) {
      var body = guard ? _amber : _ivory;
      float shoulderX = guard ? .34f : .25f;
      Part(r.Body, "Waist", new(0, .64f, 0), new(.4f, .18f, .27f), _ink);
      Part(r.Body, "Chest shell", new(0, 1.03f, 0), new(guard ? .67f : .47f, .55f, .35f), body);
      Part(r.Body, "Chest insert", new(0, 1.05f, .19f), new(.27f, .29f, .04f), _ink);
      for (int i = 0; i < 3; i++) Part(r.Body, "Charge indicator", new(-.075f + i * .075f, 1.09f, .22f), new(.035f, .095f, .025f), _lens);
      Part(r.Body, "Backpack", new(0, 1.02f, -.23f), new(.36f, .4f, .16f), _metal);
      // side is -1 for left and +1 for right, which mirrors every x offset.
      for (int side = -1; side <= 1; side += 2) {
        var leg = Pivot(r.Body, side < 0 ? "Left hip" : "Right hip", new(side * .16f, .66f, 0));
        Part(leg, "Thigh", new(0, -.17f, 0), new(.19f, .32f, .22f), body);
        Part(leg, "Knee", new(0, -.34f, .018f), new(.2f, .13f, .2f), _metal, PrimitiveType.Sphere);
        Part(leg, "Shin", new(0, -.45f, 0), new(.18f, .22f, .21f), _ink);
        Part(leg, "Boot", new(0, -.585f, .065f), new(.25f, .15f, .38f), body);
        var arm = Pivot(r.Body, side < 0 ? "Left shoulder" : "Right shoulder", new(side * shoulderX, 1.2f, 0));
        Part(arm, "Shoulder joint", Vector3.zero, new(.24f, .24f, .24f), _metal, PrimitiveType.Sphere);
        Part(arm, "Upper arm", new(side * .025f, -.19f, 0), new(.18f, .3f, .2f), body);
        Part(arm, "Elbow ring", new(side * .025f, -.35f, 0), new(.17f, .12f, .18f), _metal);
        Part(arm, "Forearm", new(side * .025f, -.47f, .025f), new(.19f, .21f, .21f), body);
        Part(arm, "Grip", new(side * .025f, -.6f, .055f), new(.15f, .12f, .15f), _ink);
        if (side < 0) { r.LeftLeg = leg; r.LeftArm = arm; } else { r.RightLeg = leg; r.RightArm = arm; }
      }
      r.Head = Pivot(r.Body, "Head swivel", new(0, 1.5f, 0));
      Part(r.Head, "Helmet", Vector3.zero, new(guard ? .48f : .39f, .32f, .34f), body);
      Part(r.Head, "Visor", new(0, .005f, .18f), new(.32f, .13f, .035f), _ink);
      for (int side = -1; side <= 1; side += 2) Part(r.Head, "Optic", new(side * .09f, .025f, .205f), new(.085f, .055f, .025f), _lens);
      Part(r.Head, "Antenna", new(.19f, .24f, 0), new(.035f, .2f, .035f), _metal);
      Part(r.Head, "Antenna beacon", new(.19f, .35f, 0), new(.075f, .075f, .075f), guard ? _amber : _cyan, PrimitiveType.Sphere);
      if (guard) {
        // Parented to the right shoulder pivot so it follows the arm, and tilted 55° so it hangs
        // along the forearm.
        var gun = Pivot(r.RightArm, "Stowed blaster", new(.04f, -.62f, .16f)); gun.localRotation = Quaternion.Euler(55, 0, 0);
        Part(gun, "Blaster housing", Vector3.zero, new(.16f, .17f, .34f), _ink);
        Part(gun, "Barrel shroud", new(0, 0, .23f), new(.11f, .12f, .22f), _metal);
        Part(gun, "Blue safety collar", new(0, 0, .32f), new(.14f, .15f, .05f), _cyan);
      } else Part(r.LeftArm, "Wrist tablet", new(-.02f, -.47f, .145f), new(.19f, .18f, .035f), _cyan);
    }

    /// <summary>
    /// Assigns Wheels but no legs or arms; a non-null Wheels is what sends Animate down the wheel
    /// branch.
    /// </summary>
    void BuildDroid(Robot r) {
      Part(r.Body, "Drive chassis", new(0, .27f, 0), new(.7f, .26f, .66f), _ink);
      Part(r.Body, "Cargo pod", new(0, .58f, 0), new(.6f, .43f, .52f), _cyan);
      Part(r.Body, "Front badge", new(0, .6f, .27f), new(.28f, .16f, .025f), _ivory);
      Part(r.Body, "Cargo lid", new(0, .81f, 0), new(.63f, .1f, .56f), _ivory);
      var wheels = new List<Transform>();
      for (int x = -1; x <= 1; x += 2) for (int z = -1; z <= 1; z += 2) {
        // Rotating 90° about z lays the cylinder's axis along x, so Animate's spin about local up
        // turns the wheel around its axle.
        var wheel = Part(r.Body, "All-terrain wheel", new(x * .37f, .18f, z * .23f), new(.32f, .08f, .32f), _rubber, PrimitiveType.Cylinder); wheel.localRotation = Quaternion.Euler(0, 0, 90); wheels.Add(wheel);
        Part(r.Body, "Hubcap", new(x * .46f, .18f, z * .23f), new(.13f, .025f, .13f), _amber, PrimitiveType.Cylinder).localRotation = Quaternion.Euler(0, 0, 90);
      }
      r.Wheels = wheels.ToArray();
      r.Head = Pivot(r.Body, "Sensor turret", new(0, .94f, .02f));
      Part(r.Head, "Sensor head", Vector3.zero, new(.4f, .22f, .25f), _ivory);
      Part(r.Head, "Sensor visor", new(0, 0, .135f), new(.3f, .11f, .025f), _ink);
      Part(r.Head, "Cyclops lens", new(0, 0, .16f), new(.09f, .09f, .035f), _lens, PrimitiveType.Sphere);
      Part(r.Body, "Flexible mast", new(-.22f, 1.05f, -.15f), new(.025f, .45f, .025f), _metal);
      Part(r.Body, "Beacon", new(-.22f, 1.29f, -.15f), new(.085f, .085f, .085f), _amber, PrimitiveType.Sphere);
    }

    /// <summary>
    /// Phase advances by speed × 7 per second while moving and 1.2 per second when idle. Swing is
    /// ±25° walking and ±2° idle, and the head sweeps ±9° moving or ±30° idle.
    /// </summary>
    void Animate(Robot r) {
      float speed = r.Agent.velocity.magnitude; bool moving = speed > .07f;
      r.Phase += Time.deltaTime * (moving ? speed * 7 : 1.2f);
      float swing = moving ? Mathf.Sin(r.Phase) * 25 : Mathf.Sin(r.Phase) * 2;
      r.Head.localRotation = Quaternion.Euler(0, Mathf.Sin(Time.time * .6f + r.Phase * .05f) * (moving ? 9 : 30), 0);
      // Spins 360 × speed degrees per second whatever the wheel size, then returns early because
      // droids have no limbs.
      if (r.Wheels != null) { foreach (var w in r.Wheels) w.Rotate(Vector3.up, speed * Time.deltaTime * 360, Space.Self); return; }
      r.LeftLeg.localRotation = Quaternion.Euler(swing, 0, 0); r.RightLeg.localRotation = Quaternion.Euler(-swing, 0, 0);
      // The patrol automaton holds its blaster arm fixed at -8°. This test compares against the
      // name string set in CreateRobot, so the two must stay in sync.
      r.LeftArm.localRotation = Quaternion.Euler(-swing * .6f, 0, -5); r.RightArm.localRotation = Quaternion.Euler(r.Kind == "Patrol automaton" ? -8 : swing * .6f, 0, 5);
      // Moving gives a 0.025 bob twice per stride cycle; idle gives a slow ±0.006 breathing
      // motion.
      r.Body.localPosition = Vector3.up * (moving ? Mathf.Abs(Mathf.Sin(r.Phase)) * .025f : Mathf.Sin(Time.time * 1.5f) * .006f);
    }

    Transform Pivot(Transform parent, string name, Vector3 position) { var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.localPosition = position; return go.transform; }
    Transform Part(Transform parent, string name, Vector3 position, Vector3 size, Material material, PrimitiveType type = PrimitiveType.Cube) {
      var go = GameObject.CreatePrimitive(type); go.name = name; go.transform.SetParent(parent, false); go.transform.localPosition = position; go.transform.localScale = size;
      // Destroy only takes effect at the end of the frame, so the collider is disabled first to
      // stop it acting in the meantime.
      var col = go.GetComponent<Collider>(); col.enabled = false; Destroy(col);
      // Only cubes are swapped for the rounded block; spheres and cylinders keep their built-in
      // meshes.
      if (type == PrimitiveType.Cube && _block) go.GetComponent<MeshFilter>().sharedMesh = _block;
      var rend = go.GetComponent<MeshRenderer>(); rend.sharedMaterial = material; rend.shadowCastingMode = Rendering.ShadowCastingMode.On;
      return go.transform;
    }
    /// <summary>
    /// Registers each material in _materials so OnDestroy can release it.
    /// </summary>
    Material Paint(string name, Color color, float metallic, float smoothness) { var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name, enableInstancing = true }; m.SetColor("_BaseColor", color); m.SetFloat("_Metallic", metallic); m.SetFloat("_Smoothness", smoothness); _materials.Add(m); return m; }
    void OnDestroy(){foreach(var m in _materials)Destroy(m);}
    /// <summary>
    /// LastGoal of -1 means no stop has been chosen yet. Wheels is non-null only for the droid,
    /// while the limb fields are set only for bipeds.
    /// </summary>
    sealed class Robot { public string Kind; public Transform Root, Body, Head, LeftArm, RightArm, LeftLeg, RightLeg; public Transform[] Wheels; public NavMeshAgent Agent; public Vector3 Previous; public float Distance, WaitUntil, Phase; public int LastGoal = -1; }
  }
}
