/*
 * Spawns eight procedurally built gull models that walk, peck, rest, take off, fly and land on
 * ground points checked by raycasts, and lets one idle bird turn toward a standing-still player
 * and show a thought icon. Start builds the materials, wing mesh, chirp clip and landing-site list
 * before it creates any bird. Update first runs the curiosity logic, then advances each bird's
 * state machine, and Animate poses its parts. Every state change goes through Set, which resets
 * Age so that Age/Duration is the progress. Cruise reserves a landing spot that other birds'
 * Cruise calls avoid, and OnDestroy destroys every asset recorded in _owned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Sytedex.App
{
    /// <summary>Eight collider-free gulls on an archipelago. States prevent snapping: peck, rest, chosen walk, flap, flock layer, land.</summary>
    public sealed class CoastalBirdFlock : MonoBehaviour
    {
        /// <summary>
        /// Inspect is entered only from UpdateCuriosity and left only through EndInspection; the
        /// other states cycle through Set calls in Update, Walk, Launch and Cruise.
        /// </summary>
        public enum BirdState { Walk, Peck, Rest, Takeoff, Fly, Land, Inspect }
        /// <summary>
        /// Per-bird runtime record. Age and Duration time the current state, From is the position
        /// when it began, Target is where a walk, takeoff, flight or landing heads, Landing is the
        /// spot reserved by Cruise, and Phase offsets the sine animation so birds don't move in
        /// step.
        /// </summary>
        public sealed class Bird
        {
            public Transform Root, Body, Head, LeftWing, RightWing, LeftFoot, RightFoot;
            public BirdState State; public bool LandingReserved; public Vector3 Home, From, Target, Landing;
            /// <summary>
            /// Random is per bird and seeded from its index in Create, so each bird's choices
            /// repeat from run to run in the same scene.
            /// </summary>
            public float Age, Duration, Phase, Altitude, Bank; public System.Random Random;
            public Transform Bubble, QuestionDot;
            public LineRenderer Thought;
            public AudioSource Voice;
            public bool ApprovedIcon;
        }
        public readonly List<Bird> Birds = new List<Bird>();
        /// <summary>
        /// Materials, the wing mesh and the chirp clip made at runtime; OnDestroy destroys each
        /// non-null entry.
        /// </summary>
        readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Ground points that passed Ground's tests; homes and landing spots are drawn from here,
        /// so it must be non-empty before any bird exists.
        /// </summary>
        readonly List<Vector3> _sites = new List<Vector3>();
        public int Takeoffs { get; private set; } public int Landings { get; private set; } public int Pecks { get; private set; } public float WalkMeters { get; private set; }
        /// <summary>
        /// In seconds: stillness needed before an inspection, length of an inspection, and the
        /// minimum gap between starts.
        /// </summary>
        const float StillDelay = 0.9f, InspectionDuration = 3.4f, InspectionCooldown = 18f;
        Bird _inspector;
        /// <summary>
        /// _stillFor accumulates seconds of stillness; _nextInspection is a Time.time threshold set
        /// when an inspection starts.
        /// </summary>
        float _stillFor, _nextInspection;
        Vector3 _lastPlayer;
        CoolRankVerticalSliceController _scenario;
        Camera _camera;
        AudioClip _curiousChirp;
        Transform _player;
        Material _ivory, _slate, _gold, _eye;
        Mesh _wing;
        public int InspectionsStarted { get; private set; }
        public int InspectionsCompleted { get; private set; }
        public int InspectionsCancelled { get; private set; }
        public bool InspectionActive => _inspector != null;
        public Bird InspectingBird => _inspector;
        /// <summary>
        /// Caches scene references and builds the chirp clip. Start finds _player first, so
        /// _lastPlayer begins at the real position. The clip has 5760 samples at 24000 Hz, which is
        /// 0.24 s. Because t wraps every 0.12 s, it holds two bursts, each shaped by a squared-sine
        /// envelope. Each burst sweeps from 1700 Hz up to 2600 Hz at its middle and back down.
        /// Phase is accumulated rather than computed from t, so the sweep stays continuous.
        /// </summary>
        void InitializeCuriosity()
        {
            _scenario = UnityEngine.Object.FindFirstObjectByType<CoolRankVerticalSliceController>();
            _camera = UnityEngine.Object.FindFirstObjectByType<DesktopThirdPersonController>()?.GameplayCamera;
            if (_player != null) _lastPlayer = _player.position;
            float[] samples = new float[5760]; float phase = 0f;
            for (int i = 0; i < samples.Length; i++) { float t = i / 24000f % 0.12f; float env = Mathf.Pow(Mathf.Sin(Mathf.PI * t / 0.12f), 2f); phase += 2f * Mathf.PI * (1700f + 900f * Mathf.Sin(t / .12f * Mathf.PI)) / 24000f; samples[i] = Mathf.Sin(phase) * env * .12f; }
            _curiousChirp = AudioClip.Create("Curious gull double chirp", samples.Length, 1, 24000, false); _curiousChirp.SetData(samples, 0); _owned.Add(_curiousChirp);
        }
        /// <summary>
        /// Speed is the distance moved since the last frame divided by dt. The player counts as
        /// still only while the scenario HUD is hidden, and _stillFor grows only while speed stays
        /// under 0.18 m/s, dropping to 0 otherwise. An active inspection is cancelled on HUD, a
        /// speed over 0.45 m/s, or a distance over 5 m; in either case the method returns without
        /// choosing another bird.
        /// </summary>
        void UpdateCuriosity(float dt)
        {
            if (_player == null) return; float playerSpeed = dt > 0 ? Vector3.Distance(_player.position, _lastPlayer) / dt : 0; _lastPlayer = _player.position;
            bool still = dt > 0 && (_scenario == null || !_scenario.IsHudVisible); _stillFor = still && playerSpeed < .18f ? _stillFor + dt : 0;
            if (_inspector != null) { if (!still || playerSpeed > .45f || Vector3.Distance(_player.position, _inspector.Root.position) > 5f) EndInspection(false); return; }
            // A new inspection needs 0.9 s of stillness, an elapsed cooldown and a camera for the
            // visibility test.
            if (!still || _stillFor < StillDelay || Time.time < _nextInspection || _camera == null) return;
            // best starts at 4.5 m and shrinks to each accepted distance, so the loop keeps the
            // nearest qualifying bird between 2.4 and 4.5 m. The 2.4 m floor keeps candidates
            // outside Update's 2.2 m flee radius.
            Bird chosen = null; float best = 4.5f;
            foreach (Bird b in Birds)
            {
                if (b.State != BirdState.Peck && b.State != BirdState.Rest && b.State != BirdState.Walk) continue;
                float d = Vector3.Distance(_player.position, b.Root.position); if (d < 2.4f || d > best) continue;
                // The point 0.4 m above the bird must be in front of the camera (z > 0) and inside
                // the viewport margins x 0.1–0.9 and y 0.12–0.84.
                Vector3 v = _camera.WorldToViewportPoint(b.Root.position + Vector3.up * .4f); if (v.z <= 0 || v.x < .1f || v.x > .9f || v.y < .12f || v.y > .84f) continue;
                // A hit between bird and player rules the bird out unless the hit is the player or
                // one of its children; the birds carry no colliders, so they cannot block their
                // own line.
                if (Physics.Linecast(b.Root.position + Vector3.up * .45f, _player.position + Vector3.up * .9f, out RaycastHit hit, ~0, QueryTriggerInteraction.Ignore) && hit.transform != _player && !hit.transform.IsChildOf(_player)) continue;
                chosen = b; best = d;
            }
            if (chosen == null) return;
            // Set resets Age, which AnimateInspection uses as its clock. The cooldown starts now,
            // so the next start is at least 18 s away whether this inspection completes or is
            // cancelled.
            _inspector = chosen; Set(chosen, BirdState.Inspect, InspectionDuration); _nextInspection = Time.time + InspectionCooldown; InspectionsStarted++;
            EnsureCuriosityProps(chosen); chosen.Bubble.gameObject.SetActive(true); chosen.Voice.pitch = 1f; chosen.Voice.PlayOneShot(_curiousChirp);
        }
        /// <summary>
        /// Builds the icon, line renderer and AudioSource the first time a bird inspects; later
        /// inspections reuse them, which is why EndInspection only hides and clears them.
        /// </summary>
        void EnsureCuriosityProps(Bird b)
        {
            if (b.Bubble != null) return;
            b.Bubble = new GameObject("Gull thought icon").transform; b.Bubble.SetParent(b.Root, false);
            Part(b.Bubble, "Thought tile", Vector3.zero, new Vector3(.39f, .44f, .055f), _ivory);
            var line = new GameObject("Wordless thought").AddComponent<LineRenderer>(); line.transform.SetParent(b.Bubble, false);
            // Local space lets the glyph follow the bubble's camera-facing rotation; it stays
            // empty until AnimateInspection fills it.
            line.useWorldSpace = false; line.sharedMaterial = _gold; line.positionCount = 0; line.startWidth = line.endWidth = .035f; line.numCapVertices = 4; line.numCornerVertices = 3;
            line.shadowCastingMode = ShadowCastingMode.Off; b.Thought = line;
            // Fully 3D sound that fades linearly between 2 and 8 m.
            b.Voice = b.Root.gameObject.AddComponent<AudioSource>(); b.Voice.playOnAwake = false; b.Voice.spatialBlend = 1f; b.Voice.volume = .45f; b.Voice.minDistance = 2f; b.Voice.maxDistance = 8f; b.Voice.rolloffMode = AudioRolloffMode.Linear;
        }
        /// <summary>
        /// Runs after Animate, so its head and body pose wins for that frame. Timeline by Age: from
        /// 0.5 to 1 s a hop follows half a sine cycle, peaking at 0.13 m at 0.75 s. Before 1.85 s
        /// the head rolls side to side under a question-mark glyph; from 1.85 s it nods under a
        /// checkmark.
        /// </summary>
        void AnimateInspection(Bird b)
        {
            Vector3 toPlayer = _player.position - b.Root.position; toPlayer.y = 0; if (toPlayer.sqrMagnitude > .01f) b.Root.rotation = Quaternion.Slerp(b.Root.rotation, Quaternion.LookRotation(toPlayer), Time.deltaTime * 5);
            bool approved = b.Age >= 1.85f; b.Head.localRotation = Quaternion.Euler(approved ? Mathf.Sin((b.Age - 1.85f) * 10) * 22f : 0, 0, approved ? 0 : Mathf.Sin(b.Age * 4) * 24f);
            // The feet use += because Animate has just reset their local positions this frame, so
            // the lift does not build up.
            float peck = b.Age > .5f && b.Age < 1 ? Mathf.Sin((b.Age - .5f) * Mathf.PI * 2) * .13f : 0; b.Body.localPosition = new Vector3(0, Mathf.Max(0, peck), 0); b.LeftFoot.localPosition += Vector3.up * Mathf.Max(0, peck); b.RightFoot.localPosition += Vector3.up * Mathf.Max(0, peck);
            b.Bubble.localPosition = new Vector3(0, .94f + Mathf.Sin(b.Age * 3) * .018f, 0); if (_camera != null) b.Bubble.rotation = _camera.transform.rotation;
            // The bubble scales in over the first 1/6 s and out over the last 0.25 s; at Age 3.3
            // it is min(1, 19.8, 0.4) = 0.4.
            b.Bubble.localScale = Vector3.one * Mathf.Max(0, Mathf.Min(1, Mathf.Min(b.Age * 6, (InspectionDuration - b.Age) * 4)));
            // The glyph is rebuilt only when approval flips or after EndInspection has cleared it,
            // so the higher approval chirp plays once, on the frame Age crosses 1.85.
            if (approved != b.ApprovedIcon || b.Thought.positionCount == 0) {
                b.ApprovedIcon = approved; Vector3[] p = approved
                    ? new[] { new Vector3(-.1f, 0, 0), new Vector3(-.025f, -.08f, 0), new Vector3(.115f, .105f, 0) }
                    : new[] { new Vector3(-.085f, .09f, 0), new Vector3(-.055f, .14f, 0), new Vector3(.055f, .14f, 0), new Vector3(.095f, .075f, 0), new Vector3(0, .015f, 0), new Vector3(0, -.045f, 0) };
                // Negative z places the strokes on the camera-facing side of the tile, since the
                // bubble copies the camera's rotation.
                b.Thought.positionCount = p.Length; for (int i = 0; i < p.Length; i++) { p[i].z = -.034f; b.Thought.SetPosition(i, p[i]); }
                if (b.QuestionDot == null) b.QuestionDot = Part(b.Bubble, "Question dot", new Vector3(0, -.12f, -.04f), new Vector3(.045f, .045f, .045f), _gold);
                b.QuestionDot.gameObject.SetActive(!approved);
                if (approved) { b.Voice.pitch = 1.23f; b.Voice.PlayOneShot(_curiousChirp, .7f); }
            }
        }
        /// <summary>
        /// Returns at once when no bird is inspecting. Otherwise it counts the outcome, hides and
        /// silences the props, and returns the bird to the normal cycle through a 0.8 s Rest that
        /// leads to Walk. Resetting _stillFor means the player must stay still another 0.9 s before
        /// the next inspection.
        /// </summary>
        void EndInspection(bool complete)
        {
            var b = _inspector; if (b == null) return; if (complete) InspectionsCompleted++; else InspectionsCancelled++;
            if (b.Bubble != null) b.Bubble.gameObject.SetActive(false); if (b.Voice != null) b.Voice.Stop(); b.ApprovedIcon = false; if (b.Thought != null) b.Thought.positionCount = 0;
            _inspector = null; _stillFor = 0; Set(b, BirdState.Rest, .8f);
        }
        /// <summary>
        /// Adds the flock only if no instance exists, so repeated calls create nothing more.
        /// </summary>
        public static void EnsureInstalled()
        {
            if (FindFirstObjectByType<CoastalBirdFlock>() != null) return;
            new GameObject("Coastal autonomous bird flock").AddComponent<CoastalBirdFlock>();
        }


        /// <summary>
        /// Order matters: the player comes before InitializeCuriosity, materials come before any
        /// Part call, the wing mesh comes before Create, and sites come before birds.
        /// </summary>
        void Start()
        {
            _player = FindFirstObjectByType<DesktopThirdPersonController>()?.transform;
            InitializeCuriosity();
            _ivory = Surface("Gull ivory", new Color(.92f, .9f, .79f)); _slate = Surface("Gull slate feathers", new Color(.39f, .47f, .51f)); _gold = Surface("Gull amber beak", new Color(.95f, .63f, .19f)); _eye = Surface("Gull eyes", new Color(.025f, .04f, .045f));
            _wing = new Mesh { name = "Tapered gull wing" };
            _wing.vertices = new[] { new Vector3(0,0,-.12f), new Vector3(.42f,0,-.19f), new Vector3(.78f,0,-.07f), new Vector3(.32f,.035f,.16f), new Vector3(0,0,.12f) };
            // Each triangle is listed in both windings, so the wing renders from above and below.
            _wing.triangles = new[] { 0,3,1, 1,3,2, 0,4,3, 1,3,0, 2,3,1, 3,4,0 }; _wing.RecalculateNormals(); _wing.RecalculateBounds(); _owned.Add(_wing);
            // A 9 by 8 probe grid gives up to 72 sites.
            foreach (float x in new[]{ -24,-18,-12,-6,0,6,12,18,24 }) foreach (float z in new[]{ -15,-9,-3,3,9,15,21,27 }) if (Ground(new Vector3(x,0,z), out var p)) _sites.Add(p);
            if (CoolRankVerticalSliceController.IsStage02Scene)
            {
                Vector3[] patio = { new Vector3(-17,0,-23), new Vector3(17,0,-23), new Vector3(-9,0,-26), new Vector3(9,0,-26) };
                // Inserting at index 0 puts the patio points ahead of the grid, in reverse order,
                // so the first birds' homes fall on them.
                foreach (var p in patio) if (Ground(p, out var result)) _sites.Insert(0, result);
            }
            // With no sites no birds are made, and Update loops over an empty list.
            if (_sites.Count == 0) { Debug.LogWarning("[Sytedex][Birds] No safe wildlife landing sites."); return; }
            // Homes wrap by the site count, so with fewer than eight sites birds share homes.
            // Birds 0–3 start pecking with durations of 2.5–4 s; birds 4–7 start 13.2–14.1 m above
            // home and enter Cruise at once.
            for (int i=0;i<8;i++){ Bird b=Create(i); b.Home=_sites[i%_sites.Count]; b.Root.position=b.Home; Birds.Add(b);
                if(i<4) Set(b,BirdState.Peck,2.5f+i*.5f); else { b.Root.position=b.Home+Vector3.up*(12+i*.3f); Cruise(b);} }
            Debug.Log($"[Sytedex][Birds] READY birds={Birds.Count} safeSites={_sites.Count} colliders=0");
        }
        /// <summary>
        /// A point is accepted when a 22 m ray cast down from 20 m above hits a surface with
        /// normal.y over 0.9 below y 0.5. A 0.19 m sphere centred 0.32 m above the hit must also
        /// touch nothing. The returned point is lifted 0.008 m.
        /// </summary>
        bool Ground(Vector3 p, out Vector3 result)
        {
            if(Physics.Raycast(p+Vector3.up*20,Vector3.down,out var hit,22,~0,QueryTriggerInteraction.Ignore)&&hit.normal.y>.9f&&hit.point.y<.5f)
            {
                result=hit.point+Vector3.up*.008f;
                if(!Physics.CheckSphere(result+Vector3.up*.32f,.19f,~0,QueryTriggerInteraction.Ignore)) return true;
            }
            result=default; return false;
        }
        /// <summary>
        /// Clones a loaded template material, clears its base texture and sets a flat colour with
        /// no metal.
        /// </summary>
        Material Surface(string name,Color c){ var m=new Material(Resources.Load<Material>("Sytedex/CampusDetails/Porcelain trim")){name=name,enableInstancing=true}; m.SetTexture("_BaseMap",null); m.SetColor("_BaseColor",c); m.SetFloat("_Metallic",0); m.SetFloat("_Smoothness",.23f); _owned.Add(m); return m; }
        /// <summary>
        /// The scale sets the part's size; the mesh defaults to the shared rounded box.
        /// </summary>
        Transform Part(Transform parent,string name,Vector3 p,Vector3 size,Material m,Mesh mesh=null)
        { var g=new GameObject(name); g.transform.SetParent(parent,false); g.transform.localPosition=p; g.transform.localScale=size; g.AddComponent<MeshFilter>().sharedMesh=mesh??CampusSignage.RoundedBox; var r=g.AddComponent<MeshRenderer>(); r.sharedMaterial=m; r.shadowCastingMode=ShadowCastingMode.On; r.receiveShadows=true; return g.transform; }
        Bird Create(int i)
        { var root=new GameObject("Coastal gull "+(i+1)).transform; root.SetParent(transform,false); var b=new Bird{Root=root,Random=new System.Random(9300+i*73),Phase=i*.83f};
            b.Body=new GameObject("Body motion").transform; b.Body.SetParent(root,false); Part(b.Body,"Breast",new Vector3(0,.23f,0),new Vector3(.29f,.29f,.49f),_ivory); Part(b.Body,"Tail",new Vector3(0,.23f,-.31f),new Vector3(.2f,.065f,.27f),_slate);
            b.Head=new GameObject("Pecking head").transform; b.Head.SetParent(b.Body,false); b.Head.localPosition=new Vector3(0,.29f,.19f); Part(b.Head,"Head",new Vector3(0,.045f,.035f),new Vector3(.23f,.23f,.24f),_ivory); Part(b.Head,"Beak",new Vector3(0,.005f,.2f),new Vector3(.085f,.065f,.19f),_gold); for(int s=-1;s<=1;s+=2) Part(b.Head,"Eye",new Vector3(s*.112f,.085f,.092f),new Vector3(.025f,.035f,.035f),_eye);
            // The left wing reuses the mesh, mirrored by a negative x scale that Animate keeps
            // when it lerps the scale.
            b.LeftWing=Part(b.Body,"Left wing",new Vector3(-.115f,.27f,0),new Vector3(-1,1,1),_slate,_wing); b.RightWing=Part(b.Body,"Right wing",new Vector3(.115f,.27f,0),Vector3.one,_slate,_wing);
            b.LeftFoot=Part(root,"Left foot",new Vector3(-.085f,.065f,.025f),new Vector3(.07f,.12f,.15f),_gold); b.RightFoot=Part(root,"Right foot",new Vector3(.085f,.065f,.025f),new Vector3(.07f,.12f,.15f),_gold);
            root.rotation=Quaternion.Euler(0,i*61,0); return b; }
        static float Range(Bird b,float min,float max)=>min+(float)b.Random.NextDouble()*(max-min);
        /// <summary>
        /// From snapshots the start for the lerped states, and Pecks counts entries into Peck, not
        /// head bobs.
        /// </summary>
        void Set(Bird b,BirdState state,float duration){ b.State=state; b.Age=0; b.Duration=duration; b.From=b.Root.position; if(state==BirdState.Peck) Pecks++; }
        /// <summary>
        /// The target is straight up at a random 12–16 m altitude.
        /// </summary>
        void Launch(Bird b){ b.Altitude=Range(b,12,16); b.Target=b.Root.position+Vector3.up*(b.Altitude-b.Root.position.y); Set(b,BirdState.Takeoff,2.1f); Takeoffs++; }
        /// <summary>
        /// Up to 24 tries jitter a random site by ±0.7 m, recheck it with Ground, and reject it if
        /// another bird is within 1.6 m horizontally (2.56 = 1.6²). For birds in Fly or Land, the
        /// distance is measured to their reserved Landing. If every try fails, the bird flies 3 m
        /// sideways for 2 s and calls Cruise again. Otherwise it heads 12–16 m above the spot for
        /// distance/4.8 s, with a 4 s minimum.
        /// </summary>
        void Cruise(Bird b)
        {
            bool reserved=false;
            for(int tries=0;tries<24;tries++)
            {
                Vector3 candidate=_sites[b.Random.Next(_sites.Count)]+new Vector3(Range(b,-.7f,.7f),0,Range(b,-.7f,.7f));
                if(!Ground(candidate,out var result))continue;
                bool occupied=false;
                foreach(Bird o in Birds) if(o!=b){ Vector3 oo=o.State==BirdState.Fly||o.State==BirdState.Land?o.Landing:o.Root.position; oo.y=result.y; if((oo-result).sqrMagnitude<2.56f){occupied=true;break;} }
                if(occupied)continue;
                b.Landing=result; reserved=true; break;
            }
            b.LandingReserved=reserved;
            if(!reserved) { b.Target=b.Root.position+b.Root.right*3; Set(b,BirdState.Fly,2); return; }
            b.Target=b.Landing+Vector3.up*Range(b,12,16); Set(b,BirdState.Fly,Mathf.Max(4,Vector3.Distance(b.Root.position,b.Target)/4.8f));
        }
        /// <summary>
        /// Up to 8 tries pick a grounded point within ±1.8 m of Home whose straight path is clear
        /// of a 0.14 m sphere cast at body height; if all fail, the bird takes off.
        /// </summary>
        void Walk(Bird b)
        {
            for(int i=0;i<8;i++)
            {
                Vector3 p=b.Home+new Vector3(Range(b,-1.8f,1.8f),0,Range(b,-1.8f,1.8f));
                if(!Ground(p,out var result))continue;
                Vector3 delta=result-b.Root.position;
                if(Physics.SphereCast(b.Root.position+Vector3.up*.28f,.14f,delta.normalized,out _,delta.magnitude,~0,QueryTriggerInteraction.Ignore))continue;
                b.Target=result; Set(b,BirdState.Walk,Range(b,2,4)); return;
            }
            Launch(b);
        }
        void Update()
        {
            // Curiosity runs even when dt is 0, where it counts as not still and cancels an
            // inspection; bird motion is skipped.
            float dt=Time.deltaTime; UpdateCuriosity(dt); if(dt<=0)return;
            foreach(Bird b in Birds)
            {
                b.Age+=dt;
                // A grounded idle bird must spend over 0.6 s in its state before it flees; within
                // 2.2 m of the player it launches.
                if((b.State==BirdState.Walk||b.State==BirdState.Peck||b.State==BirdState.Rest)&&b.Age>.6f&&_player!=null&&Vector3.Distance(_player.position,b.Root.position)<2.2f){ Launch(b); }
                // before lets this frame's movement set the facing below.
                Vector3 before=b.Root.position; float p=Mathf.Clamp01(b.Age/b.Duration);
                if(b.State==BirdState.Walk)
                {
                    Vector3 delta=b.Target-b.Root.position;
                    // Walk speed is 0.72 m/s, never past the target; a blocked sphere cast forces
                    // Age to Duration, which ends the walk.
                    float step=Mathf.Min(.72f*dt,delta.magnitude);
                    if(step>0&&!Physics.SphereCast(b.Root.position+Vector3.up*.28f,.14f,delta.normalized,out _,step+.06f,~0,QueryTriggerInteraction.Ignore))
                    { b.Root.position+=delta.normalized*step; WalkMeters+=step; }
                    else b.Age=b.Duration;
                    if(delta.magnitude<.05f||b.Age>=b.Duration) Set(b,BirdState.Peck,Range(b,2,4));
                }
                else if(b.State==BirdState.Peck&&p>=1){ if(b.Random.NextDouble()<.32) Launch(b); else Set(b,BirdState.Rest,Range(b,.7f,1.7f)); }
                else if(b.State==BirdState.Rest&&p>=1) Walk(b);
                else if(b.State==BirdState.Inspect&&p>=1) EndInspection(true);
                else if(b.State==BirdState.Takeoff){ b.Root.position=Vector3.Lerp(b.From,b.Target,p*p*(3-2*p)); if(p>=1)Cruise(b); }
                else if(b.State==BirdState.Fly){ Vector3 dir=(b.Target-b.From).normalized; Vector3 side=Vector3.Cross(Vector3.up,dir).normalized;
                    // A straight lerp plus a sideways arc peaking at 3 m and a rise peaking at 1.6
                    // m at mid-flight; both return to zero at p = 1, so the bird reaches Target
                    // exactly.
                    b.Root.position=Vector3.Lerp(b.From,b.Target,p)+side*(Mathf.Sin(p*Mathf.PI)*3)+Vector3.up*(Mathf.Sin(p*Mathf.PI)*1.6f);
                    // The reserved spot is checked again on arrival; if it fails, Cruise picks
                    // again from the air.
                    if(p>=1){ if(b.LandingReserved&&Ground(b.Landing,out var dock)){ b.Target=dock; Set(b,BirdState.Land,2.7f); } else Cruise(b); } }
                else if(b.State==BirdState.Land){ b.Root.position=Vector3.Lerp(b.From,b.Target,p*p*(3-2*p)); if(p>=1){ b.Home=b.Target; Landings++; Set(b,BirdState.Peck,Range(b,2,4)); } }
                // Facing follows horizontal motion. Only Fly banks, at 0.55° per degree of turn
                // capped at ±18°, and the bank eases back to 0 otherwise.
                Vector3 move=b.Root.position-before; move.y=0; if(move.sqrMagnitude>.00001f){ float turn=Vector3.SignedAngle(b.Root.forward,move,Vector3.up); b.Bank=Mathf.Lerp(b.Bank,b.State==BirdState.Fly?Mathf.Clamp(-turn*.55f,-18,18):0,dt*4); b.Root.rotation=Quaternion.Slerp(b.Root.rotation,Quaternion.LookRotation(move),Mathf.Min(1,dt*6)); }
                else b.Bank=Mathf.Lerp(b.Bank,0,dt*4);
                Animate(b);
            }
        }
        /// <summary>
        /// Poses the parts from the state and Time.time, offset by Phase. Wings flap ±52° in
        /// Takeoff and Land and ±28° in Fly; on the ground they fold to ±78° yaw at 0.56 span.
        /// Pecking raises a clipped sine to the 4th power, giving short sharp dips. Feet hide in
        /// flight, and Inspect hands off to AnimateInspection last.
        /// </summary>
        void Animate(Bird b)
        {
            bool flying=b.State==BirdState.Takeoff||b.State==BirdState.Fly||b.State==BirdState.Land;
            float flap=Mathf.Sin(Time.time*9+b.Phase)*(b.State==BirdState.Fly?28:52);
            var wingLeft=flying?Quaternion.Euler(0,0,flap):Quaternion.Euler(0,-78,12);
            var wingRight=flying?Quaternion.Euler(0,0,-flap):Quaternion.Euler(0,78,-12);
            float span=flying?1:.56f;
            b.LeftWing.localScale=Vector3.Lerp(b.LeftWing.localScale,new Vector3(-span,1,flying?1:.82f),Time.deltaTime*8);
            b.RightWing.localScale=Vector3.Lerp(b.RightWing.localScale,new Vector3(span,1,flying?1:.82f),Time.deltaTime*8);
            b.LeftWing.localRotation=Quaternion.Slerp(b.LeftWing.localRotation,wingLeft,Time.deltaTime*14);
            b.RightWing.localRotation=Quaternion.Slerp(b.RightWing.localRotation,wingRight,Time.deltaTime*14);
            float peck=b.State==BirdState.Peck?Mathf.Pow(Mathf.Max(0,Mathf.Sin(Time.time*7+b.Phase)),4):0;
            b.Head.localRotation=Quaternion.Euler(peck*72,0,0);
            b.Body.localRotation=Quaternion.Euler(peck*23,0,b.Bank);
            b.Body.localPosition=new Vector3(0,b.State==BirdState.Walk?Mathf.Abs(Mathf.Sin(Time.time*9+b.Phase))*.025f:0,0);
            float step=b.State==BirdState.Walk?Mathf.Sin(Time.time*9+b.Phase)*.06f:0;
            b.LeftFoot.localPosition=new Vector3(-.085f,.065f+Mathf.Max(0,step),.025f+step);
            b.RightFoot.localPosition=new Vector3(.085f,.065f+Mathf.Max(0,-step),.025f-step);
            b.LeftFoot.gameObject.SetActive(!flying);
            b.RightFoot.gameObject.SetActive(!flying);
            if (b.State == BirdState.Inspect) AnimateInspection(b);
        }
        void OnDestroy()
        {
            foreach(var item in _owned) if(item!=null)Destroy(item);
        }
    }
}
