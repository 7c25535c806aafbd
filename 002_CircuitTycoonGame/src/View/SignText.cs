using System.Collections.Generic;
using CircuitTycoon.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace CircuitTycoon.Game.View
{
    /// <summary>
    /// The gate sign wears the company name as lettering the workers fitted to the board. The
    /// letters are the kit's own sign glyph models, set on the first six feet of the lid so a
    /// name of any length reads across the gateway. The sign swings out toward the road to read
    /// from a car, so each letter faces that way too and meets the angled board squarely.
    /// </summary>
    public sealed class SignText : MonoBehaviour
    {
        const float CentreX = -0.25f;
        const float CentreY = 4.07f, FrontZ = 0.125f;
        const float MaxWidth = 4.4f, MaxSize = 0.4f;        // six feet of lid, capped near the sign's own height
        static Dictionary<char, float> _advances;

        /// <summary>The board glows a little less than its own lettering.</summary>
        const float BoardGlow = 0.55f, LetterGlow = 0.9f;

        static readonly Vector3 BoardCentre = new Vector3(0f, 4.07f, 0.08f);
        static readonly Vector3 BoardSize = new Vector3(5.5f, 0.62f, 0.14f);

        Transform _letters;
        Material _glow, _board;
        float _lastNight = -1f;

        /// <summary>Attach to the gate pedestal and letter it with the company name.</summary>
        public static SignText Attach(Transform entrance, string name)
        {
            var s = entrance.gameObject.AddComponent<SignText>();
            // The board is the only thing of the sign a car meets at the wheel, and a face inside the
            // frame of a gate arch is hard to place by eye, so click-to-inspect needs a collider all its
            // own, sized to the board rather than the whole arch.
            var trigger = entrance.gameObject.AddComponent<BoxCollider>();
            trigger.center = BoardCentre;
            trigger.size = BoardSize;
            s.FindBoard();
            s.SetName(name);
            return s;
        }

        public void SetName(string name)
        {
            if (_letters != null) Destroy(_letters.gameObject);
            _letters = new GameObject("Lettering").transform;
            _letters.SetParent(transform, false);
            LoadFont();

            // First pass: total the line's advance so it can be centred and shrunk to fit.
            float line = 0f;
            foreach (var c in name) line += Advance(c);
            // An empty name gives a zero line, and the scale would divide by it, so the sign is
            // left bare.
            if (line <= 0f) return;

            // Short names stop growing at MaxSize, and long ones shrink so the whole line fits
            // MaxWidth. With line = 5 the size stays 0.4; with line = 22 it drops to 0.2.
            float scale = Mathf.Min(MaxSize, MaxWidth / line);
            // Letters are laid right to left: the pen starts at the line's right edge, half the
            // scaled width right of CentreX, and each advance moves it left. Example: line 11,
            // scale min(0.4, 4.4/11) = 0.4, so the pen starts at -0.25 + 2.2 = 1.95.
            float pen = CentreX + line * scale / 2f;
            // Drops the baseline by half the scaled cap height so capitals sit centred on CentreY.
            float y = CentreY - _capHeight * scale / 2f;

            foreach (var c in name)
            {
                // A space only moves the pen, so no glyph model is looked up for it.
                if (c == ' ') { pen -= Advance(c) * scale; continue; }
                if (ModelLibrary.TryGetMesh("glyph_" + (int)c, out var mesh, out var mats, out var placement))
                {
                    var holder = new GameObject(c.ToString()).transform;
                    holder.SetParent(_letters, false);
                    holder.localPosition = new Vector3(pen, y, FrontZ);
                    holder.localScale = Vector3.one * scale;
                    var part = new GameObject("Mesh").transform;
                    part.SetParent(holder, false);
                    part.localPosition = placement.GetPosition();
                    part.localRotation = placement.rotation;
                    part.localScale = placement.lossyScale;
                    part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var r = part.gameObject.AddComponent<MeshRenderer>();
                    r.sharedMaterials = new[] { Glow(mats) };
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                // The pen advances even when the glyph model is missing, so the letters after it
                // keep their places.
                pen -= Advance(c) * scale;
            }
        }

        /// <summary>
        /// The letters' shared lit material, given its own instance so the dusk can swell them
        /// without reaching the other signs that wear the same kit model. At night they take on
        /// enough light of their own to keep reading against the building through the evening.
        /// </summary>
        Material Glow(Material[] materials)
        {
            // One instance serves every letter: it is cloned from the first letter's first
            // material and reused for the rest.
            if (_glow != null || materials == null || materials.Length == 0) return _glow;
            _glow = new Material(materials[0]) { name = "SignLetters" };
            _glow.EnableKeyword("_EMISSION");
            _glow.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            // Resetting this makes the next LateUpdate set emission on the new material even if
            // the night value has not moved.
            _lastNight = -1f;
            return _glow;
        }

        /// <summary>Finds the board material so the dusk can swell it with a light of its own.</summary>
        void FindBoard()
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>())
                foreach (var m in renderer.sharedMaterials)
                    if (m != null && m.name.StartsWith("M_sign_white"))
                    {
                        _board = m;
                        _board.EnableKeyword("_EMISSION");
                        _board.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                        return;
                    }
        }

        void LateUpdate()
        {
            float night = DayNight.Night;
            // Emission is only rewritten once the night level moves by at least 0.005, so a still
            // evening sets no colours each frame.
            if (Mathf.Abs(night - _lastNight) < 0.005f) return;
            _lastNight = night;
            if (_board != null)
                _board.SetColor("_EmissionColor", new Color(1f, 0.97f, 0.9f) * (BoardGlow * night));
            if (_glow != null)
            {
                // The letters glow in their own base colour, read from _BaseColor when the shader
                // has it and from the main colour otherwise.
                var colour = _glow.HasProperty("_BaseColor") ? _glow.GetColor("_BaseColor") : _glow.color;
                _glow.SetColor("_EmissionColor", colour * (LetterGlow * night));
            }
        }

        void OnDestroy()
        {
            // Only the cloned letter material is destroyed; the board material is shared with the
            // model and stays.
            if (_glow != null) Destroy(_glow);
        }

        /// <summary>
        /// Any character missing from the font, or all of them when the font failed to load,
        /// advances 0.55.
        /// </summary>
        static float Advance(char c) => _advances != null && _advances.TryGetValue(c, out var a) ? a : 0.55f;

        static void LoadFont()
        {
            // The font loads once for every sign; a missing or bad file leaves an empty table, so
            // the defaults apply from then on.
            if (_advances != null) return;
            _advances = new Dictionary<char, float>();
            var asset = Resources.Load<TextAsset>("Models/sign_font");
            if (asset == null) return;
            var font = JsonUtility.FromJson<FontFile>(asset.text);
            if (font == null) return;
            // A zero or missing cap height keeps the 0.68 default.
            if (font.capHeight > 0f) _capHeight = font.capHeight;
            if (font.glyphs != null) foreach (var g in font.glyphs) _advances[(char)g.c] = g.advance;
        }

        static float _capHeight = 0.68f;

        [System.Serializable]
        sealed class FontGlyph
        {
            public int c;               // character code
            public float advance;
        }

        [System.Serializable]
        sealed class FontFile
        {
            public float capHeight;
            public FontGlyph[] glyphs;
        }
    }

    /// <summary>
    /// The firm's staff on site: they walk in through the gate, workers stand to their benches,
    /// engineers sit at their desks, handlers push their carts, and anyone let go walks back out.
    /// </summary>
    public sealed class StaffView : MonoBehaviour
    {
        const float WalkSpeed = 1.6f;
        const float PumpTime = 0.9f;        // arm up, off, and home
        const float Respot = 1f;            // seconds
        const int Assemblers = 6, Engineers = 4;
        const float PersonScale = 0.93f;
        /// <summary>The site's own pace: walks run a touch faster than the clips' natural stride.</summary>
        const float Brisk = 1.3f;

        GameState _game;
        RoadView _road;
        readonly Dictionary<int, Person> _people = new Dictionary<int, Person>();
        readonly List<int> _gone = new List<int>();

        /// <summary>Where each of the firm's people is standing, for the fire crew to run among.</summary>
        public IEnumerable<Vector3> PeoplePositions
        {
            // People whose root was already destroyed are skipped.
            get { foreach (var p in _people.Values) if (p.Root != null) yield return p.Root.position; }
        }

        float _respotTimer;

        public static StaffView Create(GameState game, RoadView road, Transform parent)
        {
            var go = new GameObject("Staff");
            go.transform.SetParent(parent, false);
            var view = go.AddComponent<StaffView>();
            view._game = game;
            view._road = road;
            // Staff present at load appear inside the gate; new hires spawn outside it and walk
            // in.
            foreach (var m in game.Staff) view.Spawn(m, atGate: false);      // already here on load
            // The press announces itself when the bench builds.
            game.StaffBuilt += view.OnStaffBuilt;
            view.Retarget(snap: true);
            return view;
        }

        void OnDestroy()
        {
            if (_game != null) _game.StaffBuilt -= OnStaffBuilt;
        }

        /// <summary>One cheer per board built, with the sound played alongside it.</summary>
        void OnStaffBuilt(StaffMember member, WorkbenchEntity bench, RecipeDef recipe)
        {
            if (!_people.TryGetValue(member.Id, out var p)) return;
            p.Pump = PumpTime;
            AudioManager.Play("cash", 0.3f, 0.3f, 0.06f);
        }

        Vector3 GateInside() => WallView.EntranceCenter(_road.FrontGate);
        Vector3 GateOutside() => WallView.EntranceCenter(_road.FrontGate) + Vector3.back * 5.35f;

        // === people ===

        void Spawn(StaffMember m, bool atGate)
        {
            var root = new GameObject(m.Name).transform;
            root.SetParent(transform, false);
            var body = new GameObject("Body").transform;
            body.SetParent(root, false);
            root.position = atGate ? GateOutside() : GateInside();
            var p = new Person
            {
                Member = m,
                Root = root, Body = body,
                Phase = Random.value * 10f,
                Target = root.position,
                TargetFacing = Quaternion.identity
            };

            // Each man gets one of the kit's figures for his role, picked by his id.
            string workerAsset = m.Role == StaffRole.Engineer ? "wrk_e" + (m.Id % 4) : "wrk_a" + (m.Id % 6);
            var anim = ModelLibrary.InstantiatePerson(workerAsset, body);
            if (anim != null)
            {
                // Each figure is scaled by 0.97 to 1.03 so a crowd is not uniform.
                float scale = PersonScale * (0.97f + Random.value * 0.06f);
                body.localScale = Vector3.one * scale;
                p.Anim = PersonAnim.Of(anim);
                // The clip's own walk and the floor track don't line up, so the step is measured
                // rather than guessed.
                float stride = p.Anim != null ? p.Anim.WalkStride(workerAsset) : ModelLibrary.PersonWalkSpeed(workerAsset);
                // With no measured stride the person keeps WalkSpeed and a walk rate of 1.
                if (stride > 0f)
                {
                    p.Speed = stride * scale * Brisk;
                    p.WalkRate = Brisk;
                }
                if (p.Anim != null) { p.Anim.WalkRate(p.WalkRate); p.Anim.Play("Idle", 0f); p.Anim.Randomize("Idle"); }
            }
            else
            {
                // The fallback jointed man, if the asset ever goes missing.
                var anatomy = ModelLibrary.Instantiate(m.Role == StaffRole.Engineer ? "worker_engineer" : "worker_assembler", body);
                if (anatomy == null)
                    Palette.Box("WorkerBox", body, new Vector3(0, 0.8f, 0), new Vector3(0.35f, 1.6f, 0.25f),
                                (uint)(m.Role == StaffRole.Engineer ? 0xF5F5F5 : 0x1E5AA8));
                p.Shoulder = anatomy != null ? ModelLibrary.FindDeep(anatomy.transform, "ShoulderR") : null;
                // The shoulder's rest pose is stored relative to the body, so the cheer can rotate
                // from it whatever way the body faces.
                if (p.Shoulder != null) p.ShoulderRest = Quaternion.Inverse(body.rotation) * p.Shoulder.rotation;
            }

            // Only the handler works a rig.
            if (m.Role == StaffRole.Handler) BuildCart(p);
            // An engineer works at a desk of his own.
            if (m.Role == StaffRole.Engineer)
            {
                p.Desk = new GameObject("Desk").transform;
                p.Desk.SetParent(transform, false);
                Palette.Box("Top", p.Desk, new Vector3(0, 0.72f, 0.35f), new Vector3(0.8f, 0.05f, 0.45f), 0x8D6E63);
                Palette.Box("LegL", p.Desk, new Vector3(-0.35f, 0.36f, 0.35f), new Vector3(0.05f, 0.72f, 0.4f), 0x5D4037);
                Palette.Box("LegR", p.Desk, new Vector3(0.35f, 0.36f, 0.35f), new Vector3(0.05f, 0.72f, 0.4f), 0x5D4037);
                Palette.Box("Monitor", p.Desk, new Vector3(0, 0.95f, 0.45f), new Vector3(0.36f, 0.24f, 0.03f), 0x212121);
                Palette.Box("Screen", p.Desk, new Vector3(0, 0.95f, 0.43f), new Vector3(0.32f, 0.2f, 0.01f), 0x3FA9F5);
            }
            _people[m.Id] = p;
        }

        void Update()
        {
            // Staff present in the world, for new arrivals.
            var ids = new HashSet<int>();
            foreach (var m in _game.Staff)
            {
                ids.Add(m.Id);
                if (!_people.ContainsKey(m.Id)) Spawn(m, atGate: true);
            }
            _gone.Clear();
            foreach (var kv in _people)
                if (!ids.Contains(kv.Key) && !kv.Value.Leaving)
                {
                    kv.Value.Leaving = true;
                    kv.Value.Driven = false;
                    // A leaver walks out under his own steam even if he was a handler driven by
                    // the sim.
                    kv.Value.Target = GateOutside();
                    if (kv.Value.Desk != null) Destroy(kv.Value.Desk.gameObject);
                }

            _respotTimer -= Time.unscaledDeltaTime;
            if (_respotTimer <= 0f) { _respotTimer = Respot; Retarget(snap: false); }

            float speed = GameRoot.Instance != null ? GameRoot.Instance.Speed : 1;
            // When paused the speed is 0, but walking still advances at real time; the check
            // further down then skips Walk while paused.
            float dt = Time.unscaledDeltaTime * Mathf.Max(1f, speed);       // walking keeps a crawl going when paused
            foreach (var kv in _people)
            {
                var p = kv.Value;
                p.Anim?.GameSpeed(speed <= 0f ? 0f : Mathf.Max(1f, speed));      // stops in a pause, keeps pace when sped up

                // The handler works the rig the sim is running; the route, the shelf and the
                // push stand is where the sim has on that cart right now.
                if (p.Member.Role == StaffRole.Handler && !p.Leaving) DriveHandler(p, dt);
                if (speed <= 0f) continue;
                Walk(p, dt);
                // Leavers are collected and destroyed after the loop, because the dictionary
                // cannot change while it is iterated.
                if (p.Leaving && (p.Root.position - p.Target).sqrMagnitude < 0.01f) _gone.Add(kv.Key);
            }
            foreach (var id in _gone) { Destroy(_people[id].Root.gameObject); _people.Remove(id); }
        }

        // === the handler's rig ===

        /// <summary>
        /// The push cart: a low platform carrying the count of components the handler is moving,
        /// with handlebars at the front where he walks it along a route and a floor where he stops
        /// to load or unload. Built once and turned on and off; positioned and counted every frame.
        /// </summary>
        void BuildCart(Person p)
        {
            p.Cart = new GameObject("Cart").transform;
            p.Cart.SetParent(p.Root, false);
            p.Cart.localPosition = new Vector3(0f, 0f, 0.55f);
            Palette.Box("Deck", p.Cart, new Vector3(0, 0.32f, 0.15f), new Vector3(0.5f, 0.05f, 0.7f), 0x37474F);
            Palette.Box("Rail", p.Cart, new Vector3(0, 0.62f, -0.18f), new Vector3(0.48f, 0.04f, 0.04f), 0x546E7A);
            Palette.Box("PostL", p.Cart, new Vector3(-0.22f, 0.47f, -0.18f), new Vector3(0.03f, 0.3f, 0.03f), 0x546E7A);
            Palette.Box("PostR", p.Cart, new Vector3(0.22f, 0.47f, -0.18f), new Vector3(0.03f, 0.3f, 0.03f), 0x546E7A);
            foreach (var w in new[] { (-0.2f, -0.12f), (0.2f, -0.12f), (-0.2f, 0.42f), (0.2f, 0.42f) })
                Palette.Box("Wheel", p.Cart, new Vector3(w.Item1, 0.08f, w.Item2), new Vector3(0.06f, 0.16f, 0.16f), 0x212121);

            // The stock he's taking round, shown as a stack of boxes on the deck.
            p.Load = new GameObject("Load").transform;
            p.Load.SetParent(p.Cart, false);
            Palette.Box("BoxA", p.Load, new Vector3(-0.1f, 0.47f, 0.05f), new Vector3(0.22f, 0.24f, 0.26f), 0xC8A165);
            Palette.Box("BoxB", p.Load, new Vector3(0.12f, 0.45f, 0.3f), new Vector3(0.20f, 0.20f, 0.22f), 0xB58B4C);
            Palette.Box("BoxC", p.Load, new Vector3(0f, 0.68f, 0.12f), new Vector3(0.20f, 0.18f, 0.22f), 0xD4B07A);
            p.Load.gameObject.SetActive(false);
        }

        void DriveHandler(Person p, float dt)
        {
            var m = p.Member;
            var (wx, wz, goal) = _game.HandlerPosition(m);
            // The sim gives tile coordinates; adding 0.5 puts him at the tile's centre.
            var at = new Vector3(wx + 0.5f, 0f, wz + 0.5f);
            var want = WorldMap.TileCenter(goal) - at;
            want.y = 0f;
            bool walking = m.Cart == CartPhase.Walking || m.Cart == CartPhase.Returning;

            // He walks freely until he reaches the sim's spot, within 0.2 units, and only then is
            // pinned to it.
            if (m.Cart == CartPhase.Idle && (p.Root.position - at).sqrMagnitude > 0.04f)
            {
                // Before the shift he is still walking in through the gate like the rest of them.
                p.Driven = false;
                p.Target = at;
                // A zero-length want has no LookRotation, so the facing he had is kept.
                p.TargetFacing = want.sqrMagnitude > 0.001f ? Quaternion.LookRotation(want) : p.TargetFacing;
            }
            else
            {
                p.Driven = true;
                p.DrivenWalking = walking;
                // Height is kept from the scene and only x and z come from the sim.
                p.Root.position = new Vector3(at.x, p.Root.position.y, at.z);
                p.Target = p.Root.position;
                if (want.sqrMagnitude > 0.001f)
                {
                    p.TargetFacing = Quaternion.LookRotation(want);
                    p.Root.rotation = Quaternion.Slerp(p.Root.rotation, p.TargetFacing, 1f - Mathf.Exp(-12f * dt));
                }
            }

            if (p.Load != null) p.Load.gameObject.SetActive(m.CartCount > 0);

            // The walk clip keeps pace with the cart's speed in the sim.
            if (p.Anim != null && walking)
            {
                // The walk rate follows the cart's speed factor. Dividing by p.Speed makes the
                // clip's stride match how fast the cart actually moves.
                float rate = 1.6666666f * (float)(m.SpeedFactor / 1.15);
                if (p.Speed > 0f) p.Anim.WalkRate(p.WalkRate * rate / p.Speed);
            }
        }

        void Walk(Person p, float dt)
        {
            if (p.Driven)
            {
                // The sim moves him here; only the clip follows what he is doing with it.
                bool walking = p.DrivenWalking;
                if (p.Anim != null)
                {
                    string clip = walking ? "Walk" : (IsWorking(p.Member) ? "Work" : "Idle");
                    if (clip != p.Anim.Clip) p.Anim.Play(clip, 0.25f);
                }
                return;
            }
            var to = p.Target - p.Root.position;
            to.y = 0;
            float d = to.magnitude;
            bool moving = d > 0.03f;
            if (moving)
            {
                // The step is capped at the remaining distance so he never overshoots the target.
                p.Root.position += to / d * Mathf.Min(d, p.Speed * dt);
                p.Root.rotation = Quaternion.Slerp(p.Root.rotation, Quaternion.LookRotation(to), 1f - Mathf.Exp(-10f * dt));
            }
            else
            {
                // Within 0.03 he snaps onto the target so he stops drifting.
                p.Root.position = new Vector3(p.Target.x, p.Root.position.y, p.Target.z);
                p.Root.rotation = Quaternion.Slerp(p.Root.rotation, p.TargetFacing, 1f - Mathf.Exp(-8f * dt));
            }

            // Idle at their desk or machine is standing, not sitting.
            bool working = !moving && IsWorking(p.Member);
            if (p.Anim != null)
            {
                if (p.Pump > 0f) p.Pump = Mathf.Max(0f, p.Pump - dt);
                // A cheer is held back until he has stopped walking; it blends in over 0.1 s
                // rather than 0.25 s.
                string clip = p.Pump > 0f && !moving ? "Cheer" : (moving ? "Walk" : (working ? "Work" : "Idle"));
                if (clip != p.Anim.Clip) p.Anim.Play(clip, clip == "Cheer" ? 0.1f : 0.25f);
                return;
            }

            // Everything below drives only the fallback figure, which has no clips.
            if (p.Pump > 0f) FistPump(p, dt);
            p.Phase += dt * (moving ? 9f : working ? 6f : 1.5f);
            float bob = moving ? Mathf.Abs(Mathf.Sin(p.Phase)) * 0.05f : working ? Mathf.Abs(Mathf.Sin(p.Phase)) * 0.03f : 0f;
            float lean = working ? 6f : 0f;
            float sway = working ? Mathf.Sin(p.Phase * 0.5f) * 6f : Mathf.Sin(p.Phase * 0.4f) * 3f;
            p.Body.localPosition = new Vector3(0, bob, 0);
            p.Body.localRotation = Quaternion.Euler(lean, sway, 0);
        }

        /// <summary>The fallback figure's cheer: the right arm goes up, holds, punches down and settles.</summary>
        static void FistPump(Person p, float dt)
        {
            p.Pump = Mathf.Max(0f, p.Pump - dt);
            if (p.Shoulder == null) return;
            // t runs from 0 to 1 over PumpTime: the arm rises until 0.35, holds until 0.5, swings
            // past rest to 15 by 0.62, then settles.
            float t = 1f - p.Pump / PumpTime;
            float angle;
            if (t < 0.35f) angle = Mathf.Lerp(0f, -110f, Ease(t / 0.35f));
            else if (t < 0.5f) angle = -110f;
            else if (t < 0.62f) angle = Mathf.Lerp(-110f, 15f, (t - 0.5f) / 0.12f);
            else angle = Mathf.Lerp(15f, 0f, Ease((t - 0.62f) / 0.38f));
            p.Shoulder.rotation = p.Body.rotation * Quaternion.AngleAxis(angle, Vector3.right) * p.ShoulderRest;
        }

        /// <summary>
        /// Ease-out: 0.5 maps to 0.75.
        /// </summary>
        static float Ease(float x) => 1f - (1f - x) * (1f - x);

        /// <summary>A worker is working while his bench is running; an engineer while research is
        /// under way; a handler while loading or unloading his cart.</summary>
        bool IsWorking(StaffMember m)
        {
            switch (m.Role)
            {
                case StaffRole.Worker:
                    return m.AssignedTo != 0 && _game.GetEntity(m.AssignedTo) is WorkbenchEntity b && b.StaffWorking;
                case StaffRole.Engineer: return _game.Research.Active != null;
                case StaffRole.Handler: return m.Cart == CartPhase.Handling || m.Cart == CartPhase.Unloading;
                default: return false;
            }
        }

        void Retarget(bool snap)
        {
            // Two extra slots are asked for as spare places beyond the current head count.
            var slots = FreeTilesNearGate(_people.Count + 2);
            int used = 0;
            var gateFacing = Quaternion.LookRotation(Vector3.back);
            foreach (var kv in _people)
            {
                var p = kv.Value;
                if (p.Leaving) continue;

                // The handler is placed by the sim.
                if (p.Member.Role == StaffRole.Handler)
                {
                    if (snap)
                    {
                        var (hx, hz, _) = _game.HandlerPosition(p.Member);
                        p.Root.position = new Vector3(hx + 0.5f, 0f, hz + 0.5f);
                    }
                    continue;
                }

                // A worker with a bench of his own stands just behind it, facing the way it faces.
                if (p.Member.Role == StaffRole.Worker && p.Member.AssignedTo != 0
                    && _game.GetEntity(p.Member.AssignedTo) is WorkbenchEntity assigned)
                {
                    var centre = WorldMap.FootprintCenter(assigned.Def, assigned.Origin, assigned.Facing);
                    var back = -WorldMap.Dir(assigned.Facing);
                    // The bench's depth along its facing depends on which way it is turned; he
                    // stands 0.22 beyond its back edge.
                    float half = (assigned.Facing.IsVertical() ? assigned.Def.Height : assigned.Def.Width) / 2f;
                    p.Target = centre + back * (half + 0.22f);
                    p.TargetFacing = Quaternion.LookRotation(-back);
                    if (snap) p.Root.position = p.Target;
                    continue;
                }

                // When free tiles run out, the rest stand on the gate tile.
                var tile = used < slots.Count ? slots[used++] : _road.FrontGate;
                p.Target = WorldMap.TileCenter(tile);
                p.TargetFacing = p.Member.Role == StaffRole.Engineer ? Quaternion.identity : gateFacing;
                if (p.Desk != null) { p.Desk.position = p.Target; p.Desk.rotation = Quaternion.identity; }
                if (snap) p.Root.position = p.Target;
            }
        }

        /// <summary>Free tiles fanning out from the gate tile, for people who have arrived and shared out.</summary>
        List<GridPos> FreeTilesNearGate(int count)
        {
            var found = new List<GridPos>();
            var gate = _road.FrontGate;
            var queue = new Queue<GridPos>();
            var seen = new HashSet<GridPos> { gate };
            queue.Enqueue(gate);
            // The search is breadth-first over owned tiles, so the nearest free tiles come first;
            // it stops after 4000 steps on a large estate.
            for (int step = 0; queue.Count > 0 && found.Count < count && step++ < 4000;)
            {
                var at = queue.Dequeue();
                if (at != gate && _game.World.IsFree(at)) found.Add(at);
                for (int dir = 0; dir < 4; dir++)
                {
                    var to = at + ((Direction)dir).Offset();
                    if (_game.Land.OwnsTile(to) && seen.Add(to)) queue.Enqueue(to);
                }
            }
            return found;
        }

        sealed class Person
        {
            public StaffMember Member;
            public Transform Root, Body, Desk;
            public Vector3 Target;
            public Quaternion TargetFacing;
            public float Phase;
            public bool Leaving;
            public float Pump;
            public Transform Shoulder;
            public Quaternion ShoulderRest;
            public PersonAnim Anim;
            public float Speed = WalkSpeed, WalkRate = 1f;
            public Transform Cart, Load;
            /// <summary>True while the handler's position is driven from the sim rather than walked to.</summary>
            public bool Driven;
            public bool DrivenWalking;
        }
    }
}
