/*
 * Plays a lander's travel animation on one clock, counted in seconds from ignition and running
 * across the scene switch. Advance counts time only while the game is focused and unpaused, and it
 * moves the session through its travel phases at fixed marks. After the switch, SequenceTime adds
 * the switch time back, so Height, Thrust and the fade carry on from where they stopped. Each
 * frame, Draw places the lander sprite from those curves and hands its position, height and thrust
 * to ShipTravelEffects, which rebuilds three vertex-coloured meshes from scratch. Disabling or
 * destroying the view finishes any arrival still in progress.
 */
using System;
using UnityEngine;

namespace FactoryPrototype
{
    /// <summary>Renders active takeoff/landing on top of any scene.</summary>
    public sealed class ShipTravel : GeometryView
    {
        /// <summary>
        /// Time spent in the Pressed phase before anything is drawn; Advance subtracts it, so the
        /// sequence clock restarts at ignition.
        /// </summary>
        public const float PressedSeconds = 2.0f;
        public const float IgnitionSeconds = 1.6f;
        public const float AscentSeconds = 3.2f;
        /// <summary>
        /// Marks on the sequence clock: ignition ends at 1.6, the climb spans 1.6–4.8, the scene
        /// switches at 5.05, the descent runs 5.3–7.7 and the trip ends at 9.
        /// </summary>
        public const float SceneSwitchSeconds = 5.05f;
        public const float DescentStartSeconds = 5.3f;
        public const float TouchdownSeconds = 7.7f;
        public const float SequenceSeconds = 9f;
        /// <summary>
        /// World size of one art pixel on each axis; ShipTravelEffects names the same pair X and Y.
        /// </summary>
        internal const float PixelX = 0.015f;
        internal const float PixelY = 0.016161617f;
        GameSession session;
        float elapsed;
        SpriteRenderer rocket;
        Sprite sprite;
        ShipTravelEffects effects;
        protected override int Order => 100;
        public float SequenceTime
        {
            // In Landing, elapsed restarts at the switch, so adding SceneSwitchSeconds keeps one
            // timeline; for example, elapsed 1.0 in Landing reads as 6.05.
            get
            {
                return session == null || session.Travel != TravelPhase.Landing
                    ? elapsed
                    : elapsed + SceneSwitchSeconds;
            }
        }
        public Vector2 Origin
        {
            get
            {
                // Returns the departure point when exactly one of Returning and the Takeoff phase
                // holds. An outbound trip rises from Departure during Takeoff and comes down at
                // the expedition ship in Landing; a returning trip does the reverse.
                return session.Returning != (session.Travel == TravelPhase.Takeoff)
                    ? (session.Departure?.Center ?? Vector2.zero)
                    : session.Expedition.Ship + Vector2.up * 0.3f;
            }
        }
        protected override void Awake()
        {
            base.Awake();
            Texture2D art = Resources.Load<Texture2D>("ExpeditionSprites");
            // The sprite is the upper-right quarter of the sheet, and width/8.4 pixels per unit
            // sets its size in the world.
            sprite = Sprite.Create(art, new Rect(art.width / 2f, art.height / 2f,
                                                 art.width / 2f, art.height / 2f),
                                   new Vector2(.5f, .5f), art.width / 8.4f);
            rocket = new GameObject("Travelling lander").AddComponent<SpriteRenderer>();
            rocket.transform.SetParent(transform);
            rocket.sprite = sprite;
            // Sorting order 11 draws the lander above the ground light (9) and the exhaust (10)
            // and under the dust (12).
            rocket.sortingOrder = 11;
            rocket.enabled = false;
            rocket.transform.localScale = new Vector3(1f, 0.76190484f, 1f);
            // The constructor throws if the exhaust shader cannot be used, which aborts Awake at
            // this point.
            effects = new ShipTravelEffects(transform);
        }
        public void StartTrip(GameSession current)
        {
            // Drops any trip in progress without calling FinishArrival.
            Clear();
            session = current;
            elapsed = 0f;
        }
        public void Advance(float dt, bool focused)
        {
            // With no trip running, everything is cleared at once; otherwise time stands still
            // while unfocused or paused, and a negative dt adds nothing.
            if (session == null || !session.Travelling)
            {
                Clear();
                return;
            }
            if (!focused || session.Paused) { return; }
            elapsed += Mathf.Max(0f, dt);
            // The checks run in order within one call, so a large dt can cross several marks.
            // Subtracting keeps the leftover time: elapsed 2.3 in Pressed becomes 0.3 after
            // BeginTakeoff.
            if (session.Travel == TravelPhase.Pressed && elapsed >= PressedSeconds)
            {
                elapsed -= PressedSeconds;
                session.BeginTakeoff();
            }
            if (session.Travel == TravelPhase.Takeoff && elapsed >= SceneSwitchSeconds)
            {
                elapsed -= SceneSwitchSeconds;
                session.BeginLanding();
            }
            // 3.95 seconds in Landing brings the sequence clock to 9.
            if (session.Travel == TravelPhase.Landing && elapsed >= SequenceSeconds - SceneSwitchSeconds)
            {
                session.FinishArrival();
                Clear();
            }
        }
        /// <summary>
        /// Smoothstep: 0 at 0 and 1 at 1, with zero slope at both ends; 0.25 maps to 0.15625.
        /// </summary>
        internal static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Climb goes from 0 to 1 over 1.6–4.8, holds at 1 until 5.3, then falls to 0 at 7.7. The
        /// 2.6 power keeps lift-off and the final approach slow; at t = 3.2, climb 0.5 gives about
        /// 0.165 × 10.5 ≈ 1.73.
        /// </summary>
        public static float Height(float time)
        {
            if (time < IgnitionSeconds || time >= TouchdownSeconds) { return 0f; }
            float climb = time < SceneSwitchSeconds
                ? Mathf.Clamp01((time - IgnitionSeconds) / AscentSeconds)
                : 1f - Mathf.Clamp01((time - DescentStartSeconds) / (TouchdownSeconds - DescentStartSeconds));
            return 650f * PixelY * Mathf.Pow(climb, 2.6f);
        }
        /// <summary>
        /// Thrust rises from 0.12 to 1 during ignition and holds at 1 until the switch. It sits at
        /// 0.72 from 5.05 to 5.3 because Smooth clamps a negative input, climbs back to 1 at
        /// touchdown, then fades to 0 by 8.15.
        /// </summary>
        public static float Thrust(float time)
        {
            if (time < IgnitionSeconds) { return 0.12f + 0.88f * Smooth(time / IgnitionSeconds); }
            if (time < SceneSwitchSeconds) { return 1f; }
            if (time < TouchdownSeconds) { return 0.72f + 0.28f * Smooth((time - DescentStartSeconds) / (TouchdownSeconds - DescentStartSeconds)); }
            return 1f - Smooth((time - TouchdownSeconds) / 0.45f);
        }
        public void Draw(Camera camera)
        {
            Begin();
            // Nothing is shown during Pressed, the delay before ignition.
            if (session == null || !session.Travelling || session.Travel == TravelPhase.Pressed)
            {
                if (rocket) { rocket.enabled = false; }
                effects?.Clear();
                End();
                return;
            }
            if (!rocket || !sprite) { throw new InvalidOperationException("Travelling lander was lost."); }
            float time = SequenceTime;
            float lift = Height(time);
            float power = Thrust(time);
            // The shake is 70 % of thrust during ignition and 45 % until the climb ends at 4.8,
            // with none after that.
            float intense = time < IgnitionSeconds ? power * .7f : time < 4.8f ? power * .45f : 0f;
            Vector2 p = Origin + Vector2.up * lift +
                        new Vector2(Mathf.Sin(time * 77f) * intense * PixelX,
                                    -Mathf.Sin(time * 91f) * intense * .4f * PixelY);
            rocket.enabled = true;
            rocket.transform.position = p;
            // Ground effects get the unshaken Origin, so glow and dust stay still while the flames
            // follow the jittered position.
            effects?.Draw(Origin, p, time, lift, power);
            // The dark overlay rises over 4.75–5.05 and clears by 5.4; at 4.9, Smooth(0.5) gives
            // alpha 0.5.
            float flash = time >= 4.75f && time <= 5.4f
                ? time < SceneSwitchSeconds ? Smooth((time - 4.75f) / .3f)
                                            : 1f - Smooth((time - SceneSwitchSeconds) / .35f)
                : 0f;
            if (flash > 0f && camera)
            {
                // Viewport corners taken 10 units in front of the camera give a rectangle that
                // covers the whole view.
                Vector3 lower = camera.ViewportToWorldPoint(new Vector3(0f, 0f, 10f));
                Vector3 upper = camera.ViewportToWorldPoint(new Vector3(1f, 1f, 10f));
                Rect(lower.x, lower.y, upper.x - lower.x, upper.y - lower.y,
                     new Color(13f / 255f, 19f / 255f, 23f / 255f, flash));
            }
            End();
        }
        public void Cancel(bool finishArrival)
        {
            if (finishArrival && session != null && session.Travelling) { session.FinishArrival(); }
            Clear();
        }
        private void Clear()
        {
            // An empty Begin/End batch stops the base geometry from drawing; if that throws, the
            // object is deactivated instead.
            session = null;
            elapsed = 0f;
            if (rocket) { rocket.enabled = false; }
            effects?.Clear();
            try
            {
                Begin();
                End();
            }
            catch (System.Exception)
            {
                if (this) { gameObject.SetActive(false); }
            }
        }
        /// <summary>
        /// Finishing the arrival keeps the session from being left mid-travel when the view is
        /// turned off.
        /// </summary>
        void OnDisable() { Cancel(true); }
        protected override void OnDestroy()
        {
            Cancel(true);
            // Then frees the effect meshes, the materials and the sprite created in Awake.
            effects?.Dispose();
            if (sprite) { Destroy(sprite); }
            base.OnDestroy();
        }
    }

    /// <summary>
    /// Authored ship-thrust visual data. These meshes are render data only.
    /// </summary>
    internal sealed class ShipTravelEffects : IDisposable
    {
        /// <summary>
        /// Sorting orders are 9, 10 and 12; only the exhaust uses the custom shader.
        /// </summary>
        readonly Layer ground;
        readonly Layer exhaust;
        readonly Layer dust;
        const float X = ShipTravel.PixelX;
        const float Y = ShipTravel.PixelY;
        public ShipTravelEffects(Transform parent)
        {
            Shader shader = Resources.Load<Shader>("ShipExhaust");
            if (!shader || !shader.isSupported)
            {
                // The ground and dust layers fall back to Sprites/Default, but the exhaust has no
                // fallback.
                throw new InvalidOperationException("Ship exhaust shader is unavailable.");
            }
            ground = new Layer(parent, "Ship ground light", 9);
            exhaust = new Layer(parent, "Ship exhaust", 10, shader);
            dust = new Layer(parent, "Ship ground dust", 12);
        }
        static Color Color(float r, float g, float b, float alpha) =>
            new Color(r / 255f, g / 255f, b / 255f, alpha);
        /// <summary>
        /// Returns a value in [0, 1) from the fractional part of a scaled sine, so each dust puff
        /// keeps the same spread every frame without stored state.
        /// </summary>
        static float Random(int n)
        {
            double v = Math.Sin(n * 127.1 + 311.7) * 43758.5453;
            return (float)(v - Math.Floor(v));
        }
        /// <summary>
        /// Turns art-pixel offsets into world units; a positive y moves down.
        /// </summary>
        static Vector2 Offset(float x, float y) => new Vector2(x * X, -y * Y);
        public void Draw(Vector2 origin, Vector2 ship, float time, float height, float power)
        {
            ground.Begin(); exhaust.Begin(); dust.Begin();
            // Shadow alpha is 0.4 on the ground and about 0.147 at 210 px up; its width shrinks
            // from 109 px toward a 26 px floor.
            float pixels = height / Y;
            float shadow = .4f * Mathf.Exp(-pixels / 210f);
            ground.Glow(origin + Offset(0f, 62f), Mathf.Max(26f, 109f - pixels * .13f) * X,
                        Mathf.Max(8f, 22f - pixels * .025f) * Y, Color(0f, 0f, 0f, shadow));
            // The orange ground light appears only below 170 px, grows with thrust and fades with
            // height.
            if (pixels < 170f)
            {
                ground.Glow(origin + Offset(0f, 52f), (100f + power * 35f) * X, 28f * Y,
                            Color(255f, 151f, 53f, power * .32f * Mathf.Exp(-pixels / 100f)));
            }
            Flame(ship + Offset(-51f, 25f), power, time, pixels, 499f);
            // The second nozzle runs 0.12 s and a different phase ahead, so the two flames flicker
            // apart.
            Flame(ship + Offset(62f, 28f), power, time + .12f, pixels, 612f);
            bool land = time >= ShipTravel.SceneSwitchSeconds;
            // 125 puffs are born evenly across the window and each lives 2.4 s; on takeoff, puff
            // 50 is born at 0.12 + 0.4 × 2.98 ≈ 1.31 s.
            float start = land ? 6.4f : .12f;
            float end = land ? 8.05f : 3.1f;
            for (int i = 0; i < 125; i++)
            {
                float progress = time - (start + i / 125f * (end - start));
                if (progress < 0f || progress > 2.4f) { continue; }
                // Puffs alternate sides, drift outward at 32–80 px/s each and rise from 50 px
                // below the origin.
                float side = i % 2 == 0 ? -1f : 1f;
                float outward = progress * (32f + Random(i + 3) * 48f);
                Vector2 center = origin + Offset(side * (24f + outward) + Mathf.Sin(i * 5f) * 18f,
                                                50f - progress * (8f + Random(i + 9) * 16f) + Mathf.Sin(i * 3f) * 7f);
                float r = 10f + progress * (17f + Random(i + 14) * 16f);
                // Fades in over the first third of a second and out by 2.4 s, peaking near 0.26.
                float alpha = Mathf.Min(progress * 3f, 1f) * Mathf.Pow(1f - progress / 2.4f, 1.3f) * .26f;
                dust.Glow(center, r * 1.3f * X, r * .67f * Y,
                          land ? Color(172f, 156f, 126f, alpha) : Color(158f, 149f, 132f, alpha));
                // A smaller, lighter highlight on the same puff.
                dust.Glow(center + Offset(4f, -4f), r * .7f * X, r * .45f * Y, Color(200f, 184f, 153f, alpha * .45f));
            }
            ground.End(); exhaust.End(); dust.End();
        }
        void Flame(Vector2 nozzle, float power, float time, float altitude, float phase)
        {
            Color Shade(float u)
            {
                // The gradient runs pale to orange along the flame; the last 15 % fades alpha from
                // 1 to 0.
                if (u < .22f) { return UnityEngine.Color.Lerp(Color(255f, 249f, 215f, 1f), Color(255f, 237f, 170f, 1f), u / .22f); }
                if (u < .55f) { return UnityEngine.Color.Lerp(Color(255f, 237f, 170f, 1f), Color(255f, 186f, 72f, 1f), (u - .22f) / .33f); }
                if (u < .85f) { return UnityEngine.Color.Lerp(Color(255f, 186f, 72f, 1f), Color(241f, 100f, 27f, 1f), (u - .55f) / .3f); }
                return Color(241f, 100f, 27f, (1f - u) / .15f);
            }
            if (power < .01f) { return; }
            // Length is 42–134 px from thrust plus up to about 30 px with altitude (capped at 160
            // px), with a ±8 % flicker.
            float length = (42f + power * 92f + Mathf.Min(altitude, 160f) * .19f) * (1f + .08f * Mathf.Sin(time * 58f + phase));
            float width = 11f + power * 8f;
            // The half-width narrows by (1−u)^0.65, bulges at mid-length and sways more toward the
            // tip.
            Vector2 Edge(float u, float side) => nozzle + Offset(side * width * Mathf.Pow(1f - u, .65f) *
                                                                (.55f + .22f * Mathf.Sin(u * Mathf.PI)) +
                                                                Mathf.Sin(time * 43f) * 4f * u * u, length * u);
            exhaust.Glow(nozzle + Offset(0f, length * .30f), width * 3f * X, length * .9f * Y,
                         Color(255f, 113f, 28f, power * .45f));
            int segments = 20;
            // 20 quads run from the nozzle (u = 0) to the tip (u = 1).
            for (int i = 0; i < segments; i++)
            {
                float a = i / (float)segments, b = (i + 1f) / segments;
                exhaust.Strip(Edge(a, -1f), Edge(a, 1f), Edge(b, -1f), Edge(b, 1f), Shade(a), Shade(b));
            }
            // A bright core glow sits at the nozzle.
            exhaust.Glow(nozzle + Offset(0f, 12f), 8f * X, 26f * Y, Color(255f, 248f, 202f, power * .9f));
        }
        public void Clear() { ground.Clear(); exhaust.Clear(); dust.Clear(); }
        public void Dispose() { ground.Dispose(); exhaust.Dispose(); dust.Dispose(); }

        /// <summary>
        /// One GameObject with its own mesh and material, rebuilt every frame between Begin and
        /// End.
        /// </summary>
        private sealed class Layer : IDisposable
        {
            readonly GameObject owner;
            readonly Mesh mesh;
            readonly Material material;
            /// <summary>
            /// The dust layer needs at most 250 glows × 25 = 6250 vertices per frame.
            /// </summary>
            readonly System.Collections.Generic.List<Vector3> vertices = new System.Collections.Generic.List<Vector3>(8192);
            readonly System.Collections.Generic.List<Color> colors = new System.Collections.Generic.List<Color>(8192);
            readonly System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>(24576);
            public Layer(Transform parent, string name, int order, Shader shader = null)
            {
                owner = new GameObject(name);
                owner.transform.SetParent(parent);
                mesh = new Mesh { name = name };
                mesh.MarkDynamic();
                material = new Material(shader ? shader : Shader.Find("Sprites/Default"));
                owner.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = owner.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.sortingOrder = order;
            }
            public void Begin() { vertices.Clear(); colors.Clear(); triangles.Clear(); }
            public void End()
            {
                // Throws rather than write to destroyed objects; ShipTravel.Clear catches this.
                if (!owner || !mesh || !material) { throw new InvalidOperationException("Ship thrust layer was lost."); }
                mesh.Clear();
                mesh.SetVertices(vertices);
                mesh.SetColors(colors);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
            }
            public void Clear() { if (mesh) { mesh.Clear(); } }
            int Vertex(Vector2 p, Color color)
            {
                int index = vertices.Count;
                vertices.Add(p);
                // Colours are converted from gamma to linear space as they are stored.
                colors.Add(color.linear);
                return index;
            }
            public void Glow(Vector2 center, float rx, float ry, Color color)
            {
                // A triangle fan: the centre vertex has the full colour and 24 transparent rim
                // vertices surround it, so the colour fades outward. The modulo closes the last
                // triangle onto the first rim vertex.
                int c = Vertex(center, color), segments = 24;
                var clear = new Color(color.r, color.g, color.b, 0f);
                for (int i = 0; i < segments; i++)
                {
                    float a = i * Mathf.PI * 2f / segments;
                    Vertex(center + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry), clear);
                    triangles.Add(c); triangles.Add(c + 1 + (i + 1) % segments); triangles.Add(c + 1 + i);
                }
            }
            public void Strip(Vector2 a, Vector2 b, Vector2 d, Vector2 e, Color top, Color bottom)
            {
                // a and b span the top edge and d and e the bottom edge; the two triangles are (a,
                // d, b) and (b, d, e).
                int s = Vertex(a, top);
                Vertex(b, top); Vertex(d, bottom); Vertex(e, bottom);
                triangles.Add(s); triangles.Add(s + 2); triangles.Add(s + 1);
                triangles.Add(s + 1); triangles.Add(s + 2); triangles.Add(s + 3);
            }
            public void Dispose()
            {
                if (mesh) { UnityEngine.Object.Destroy(mesh); }
                if (material) { UnityEngine.Object.Destroy(material); }
                if (owner) { UnityEngine.Object.Destroy(owner); }
            }
        }
    }
}
