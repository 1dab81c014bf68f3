// The engine utilities, each on plain game objects as a scene holds them: attention sign, face and
// frame animations, blow detectors, input log, pools, presets, mesh sorting, encoded values, version.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Assets.Lornetia.Scripts.Data;
using Assets.Lornetia.Scripts.Logic;
using Assets.Lornetia.Scripts.Visual;
using Assets.Lornetia.Scripts.Visual.Animation;
using Assets.Puzzle.Scripts.Utility;
using Assets.Utilities.HelperComponents;
using Assets.Utilities.Pool;
using Assets.Utilities.Types.Encoded;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Lornetia.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Game.Fresh(false) runs before every fact
        /// and no test sees state left by another.
        /// </summary>
        public UtilityTests() => Game.Fresh(false);

        [Fact]
        public void AttentionSignShowsUntilSeenAndStaysHiddenOnceSeen()
        {
            // Sign wires the key while the object is inactive and then activates it, so the
            // component starts with its key set. The sign object is active at first, but its Image
            // stays off until Show is called.
            var sign = Sign("new_feature");
            Assert.True(sign.gameObject.activeSelf);
            Assert.False(sign.GetComponent<Image>().enabled);
            sign.Show();
            Assert.True(sign.GetComponent<Image>().enabled);
            // A second sign made while the key is still unseen keeps its Image enabled, so an
            // unseen key alone does not hide new signs.
            Assert.True(Sign("new_feature").GetComponent<Image>().enabled);
            // Marking the sign as seen deactivates its object and stores 1 under the key in
            // PlayerPrefs. The next asserts check that a fresh sign with that key, and one with an
            // empty key, both start inactive.
            sign.HasBeenSeen();
            Assert.Equal((false, 1), (sign.gameObject.activeSelf, PlayerPrefs.GetInt("new_feature")));
            Assert.False(Sign("new_feature").gameObject.activeSelf);
            Assert.False(Sign("").gameObject.activeSelf);
        }

        [Fact]
        public void BlendHelperSwitchesFacePartsOnAnimationEventsUntilTheClearDelay()
        {
            // The component is added to an inactive object so every private part field can be
            // wired before it starts. The object is activated only after the clear delay is set.
            var face = Inactive("Face").AddComponent<BlendHelper>();
            var parts = new Dictionary<string, GameObject[]>();
            foreach (var field in "opened openedTopA openedTopB openedBottom closed closedTop closedBottom".Split(' '))
            {
                // Each single-object part is wrapped in a one-element array and kept in parts, so
                // Shown can treat every part alike. The array's only element is what gets wired to
                // the field.
                Scene.Wire(face, "_" + field, (parts[field] = new[] { new GameObject(field) })[0]);
            }
            foreach (var field in "happyEyes intenseEyes wearilyEyes openedEyes eyeBrows0 eyeBrows1".Split(' '))
            {
                // These fields take two-object arrays, and Shown counts such a part as shown only
                // when both of its objects are active.
                Scene.Wire(face, "_" + field, parts[field] = new[] { new GameObject(field), new GameObject(field) });
            }
            Scene.Wire(face, "_clearDelay", 0.5f);
            face.gameObject.SetActive(true);
            // Joins the names of fully active parts in the insertion order of parts, which is the
            // order the expected strings use.
            string Shown() => string.Join(" ", parts.Where(part => part.Value.All(go => go.activeSelf)).Select(part => part.Key));

            face.Happy();
            face.Closed();
            face.EyeBrows1();
            // The expression calls change nothing by themselves: until a frame runs, every part is
            // still active as created.
            Assert.Equal(string.Join(" ", parts.Keys), Shown());
            EngineHost.Step(0.1f);
            // After one 0.1 s frame the happy, closed and eyeBrows1 choices take effect. opened,
            // closedBottom, the other eye sets, openedEyes and eyeBrows0 are now hidden.
            Assert.Equal("openedTopA openedTopB openedBottom closed closedTop happyEyes eyeBrows1", Shown());
            face.Intense();
            face.OpenWide();
            // The happy eye is re-enabled from outside here, and the check after the next frame
            // shows that switching expression hides it again.
            parts["happyEyes"][0].SetActive(true);
            EngineHost.Step(0.1f);
            Assert.Equal("opened openedTopA openedTopB openedBottom closedTop intenseEyes eyeBrows1", Shown());
            Assert.False(parts["happyEyes"][0].activeSelf);

            // Six more frames take the face from 0.2 s to 0.8 s after activation, past the 0.5 s
            // clear delay. After that, calling Intense again leaves the hand-enabled happy eye
            // alone, while switching to Wearily hides it once more.
            Steps(6, 0.1f);
            parts["happyEyes"][0].SetActive(true);
            face.Intense();
            EngineHost.Step(0.1f);
            Assert.True(parts["happyEyes"][0].activeSelf);
            face.Wearily();
            EngineHost.Step(0.1f);
            Assert.Equal("opened openedTopA openedTopB openedBottom closedTop wearilyEyes eyeBrows1", Shown());
            Assert.False(parts["happyEyes"][0].activeSelf);
        }

        [Fact]
        public void SimpleAnimationCyclesItsFramesWithTheirDurations()
        {
            var go = Inactive("Animation");
            var a = Inactive("A");
            var b = Inactive("B");
            // A lasts 0.25 s and B lasts 0.45 s, so one cycle takes 0.7 s.
            Scene.Wire(go.AddComponent<SimpleAnimation>(), "_frames", Frames<SimpleAnimation>((a, 0.25f, true), (b, 0.45f, true)));
            go.SetActive(true);
            // The checks trace the cycle. At 0.2 s A is inside its 0.25 s and at 0.3 s B has taken
            // over. At 0.6 s B still runs, since it ends at 0.7 s, and at 0.8 s the cycle has
            // wrapped back to A.
            Steps(2, 0.1f);
            Assert.Equal((true, false), (a.activeSelf, b.activeSelf));
            Steps(1, 0.1f);
            Assert.Equal((false, true), (a.activeSelf, b.activeSelf));
            Steps(3, 0.1f);
            Assert.Equal((false, true), (a.activeSelf, b.activeSelf));
            Steps(2, 0.1f);
            Assert.Equal((true, false), (a.activeSelf, b.activeSelf));
            // Disabling the animation also hides the object of the current frame.
            go.SetActive(false);
            Assert.False(a.activeSelf);
        }

        [Fact]
        public void DelayBasedAnimationShowsAndHidesFramesAtTheirDelaysEachTimeItIsEnabled()
        {
            var go = Inactive("Animation");
            // X and Y are children of the animated object. The frames show X at 0 s, show Y at
            // 0.25 s and hide X again at 0.45 s.
            var x = Inactive("X", go);
            var y = Inactive("Y", go);
            Scene.Wire(go.AddComponent<DelayBasedAnimation>(), "_frames", Frames<DelayBasedAnimation>((x, 0f, true), (y, 0.25f, true), (x, 0.45f, false)));
            // Two runs check that each enable restarts the timeline from its start rather than
            // resuming where the previous run stopped.
            for (var run = 0; run < 2; run++)
            {
                go.SetActive(true);
                // The asserts sample after three, five and six frames of 0.1 s: only X at first,
                // then X and Y, then only Y once the hiding frame has played.
                Steps(3, 0.1f);
                Assert.Equal((true, false), (x.activeSelf, y.activeSelf));
                Steps(2, 0.1f);
                Assert.Equal((true, true), (x.activeSelf, y.activeSelf));
                Steps(1, 0.1f);
                Assert.Equal((false, true), (x.activeSelf, y.activeSelf));
                go.SetActive(false);
            }
        }

        [Fact]
        public void BlowDetectorsFireWhenTheMicHearsBlowingAndNotOnSilence()
        {
            try
            {
                Microphone.SetDeviceCaps(0, 0); // a microphone that records at any rate
                // One frame is stepped and Clear is called before listening, so whatever the
                // detector gathers while starting up is discarded.
                var blowDetection = Mic<BlowDetection>();
                var heard = 0;
                blowDetection.BlowDetected += () => heard++;
                EngineHost.Step(1 / 30f);
                blowDetection.Clear();
                // Thirty silent frames give no detection and thirty blowing frames give exactly
                // one. After Clear, fifteen more blowing frames give a second, so Clear lets a
                // continuing blow be detected again.
                Assert.Equal(0, Listen(30, false, () => heard));
                Assert.Equal(1, Listen(30, true, () => heard));
                blowDetection.Clear();
                Assert.Equal(2, Listen(15, true, () => heard));
                Object.Destroy(blowDetection.gameObject);

                // A brief noise in which only the loudest value counts as a peak is no blow.
                var strict = Scene.Wire(Scene.Wire(Mic<BlowDetection>(), "_realValueCap", 0.99f), "_minValueCap", 0.001f);
                // heard still holds 2 here, so the final assert checks that one loud frame
                // followed by silence adds nothing.
                strict.BlowDetected += () => heard++;
                EngineHost.Step(1 / 30f);
                strict.Clear();
                Listen(1, true, () => heard);
                Assert.Equal(2, Listen(30, false, () => heard));
                Object.Destroy(strict.gameObject);

                var micHandle = Mic<MicHandle>();
                heard = 0;
                micHandle.BlowDetected += () => heard++;
                Assert.Equal(0, Listen(30, false, () => heard));
                // For MicHandle the count is only bounded: at least one, and at most one for each
                // of the fifteen blowing frames.
                Assert.InRange(Listen(15, true, () => heard), 1, 15);
                Object.Destroy(micHandle.gameObject);

                var noiseCluster = Mic<NoiseClusterBlowDetection>();
                heard = 0;
                noiseCluster.BlowDetected += () => heard++;
                Assert.Equal(0, Listen(30, false, () => heard));
                // Like BlowDetection, the noise-cluster detector reports a sustained blow once
                // across thirty frames.
                Assert.Equal(1, Listen(30, true, () => heard));

                // Without a microphone the game goes on.
                Microphone.SetDevices();
                Mic<MicHandle>();
                // The frames run on a background thread joined with a five-second limit, so a
                // stall without a device fails the test instead of blocking the run.
                var frames = new System.Threading.Thread(() => Steps(2, 1 / 30f)) { IsBackground = true };
                frames.Start();
                Assert.True(frames.Join(5000));
            }
            finally
            {
                // The microphone stub is shared state, so it is reset to silence, default caps and
                // the built-in device even when an assert fails.
                Microphone.SetBlowing(false);
                Microphone.SetDeviceCaps();
                Microphone.SetDevices("Built-in Microphone");
            }
        }

        [Fact]
        public void InputLogShowsTheAxesAndWritesThemToLogTxtOnDestroy()
        {
            var go = Inactive("Input log");
            // The three text meshes receive the horizontal axis, the vertical axis and a third
            // value, which stays 0 in this test.
            var texts = Enumerable.Range(0, 3).Select(i => new GameObject("Text " + i).AddComponent<TextMesh>()).ToArray();
            Scene.Wire(go.AddComponent<InputLog>(), "_text", texts);
            go.SetActive(true);
            try
            {
                Input.SetAxis("Horizontal", 0.5f);
                Input.SetAxis("Vertical", -0.25f);
                EngineHost.Step(0.1f);
                // Values are shown in their short form, as 0.5, -0.25 and 0.
                Assert.Equal(new[] { "0.5", "-0.25", "0" }, texts.Select(text => text.text));
                Input.SetAxis("Horizontal", 1f);
                EngineHost.Step(0.1f);
                // Destroying the object is what makes InputLog write its rows to log.txt in the
                // working directory.
                Object.Destroy(go);
                // The text is split on CRLF, and three elements are expected after the two stepped
                // frames.
                var rows = File.ReadAllText("log.txt").Split("\r\n");
                Assert.Equal(3, rows.Length);
                // Columns four and five match x + y and x² + y²: 0.5 - 0.25 = 0.25, and 0.25 +
                // 0.0625 = 0.3125. The sixth column is 0 on the first row.
                Assert.Equal("0.5\t-0.25\t0\t0.25\t0.3125\t0", rows[0]);
                // On the second row, 1 - 0.25 = 0.75 and 1 + 0.0625 = 1.0625. The sixth column is
                // about 0.1, the frame step, and it is parsed with the invariant culture so the
                // decimal point is read the same on any system.
                Assert.StartsWith("1\t-0.25\t0\t0.75\t1.0625\t", rows[1]);
                Assert.Equal(0.1, double.Parse(rows[1].Split('\t')[5], CultureInfo.InvariantCulture), 3);
            }
            finally
            {
                Input.SetAxis("Horizontal", 0f);
                Input.SetAxis("Vertical", 0f);
                // The axes and the file are reset because Input is shared by all tests, and
                // log.txt would otherwise stay behind for the next run.
                File.Delete("log.txt");
            }
        }

        [Fact]
        public void PoolManagerHandsOutPooledObjectsAndTakesThemBack()
        {
            var prefab = Inactive("Duck");
            prefab.AddComponent<Pooled>();
            var placed = Inactive("Pools").AddComponent<PoolManager>();
            // The pool list is wired while the manager is inactive, so activation creates the two
            // initial stars.
            Scene.Wire(placed, "_toInstantiate", new[] { new PoolData { Name = "stars", Prefab = prefab, InitialNumber = 2 } });
            placed.gameObject.SetActive(true);
            // The placed manager becomes Instance once it starts.
            Assert.Same(placed, PoolManager.Instance);
            Assert.Equal(2, PoolManager.Instance["stars"].StoredInstancesCount);
            Object.Destroy(placed.gameObject);
            // After the placed manager is destroyed, Instance yields a different manager, and
            // repeated reads return that same one.
            var manager = PoolManager.Instance;
            Assert.NotSame(placed, manager);
            Assert.Same(manager, PoolManager.Instance);
            var pool = manager.Add(prefab, "ducks", 2);
            // Adding a second pool under a taken name returns null and leaves the first pool
            // registered.
            Assert.Null(manager.Add(prefab, "ducks", 1));
            Assert.Same(pool, manager["ducks"]);
            Assert.Equal((2, 0), (pool.StoredInstancesCount, pool.UsedInstancesCount));

            // Get activates the instance and calls Init once, moving it from stored to used.
            var duck = pool.Get().GetComponent<Pooled>();
            Assert.Equal((true, 1, 0), (duck.gameObject.activeSelf, duck.Inits, duck.Deinits));
            Assert.Equal((1, 1), (pool.StoredInstancesCount, pool.UsedInstancesCount));
            // The storable handed to Init is what returns the object: it deactivates it, calls
            // Deinit and moves it back to stored.
            duck.Storable.Store();
            Assert.Equal((false, 1), (duck.gameObject.activeSelf, duck.Deinits));
            Assert.Equal((2, 0), (pool.StoredInstancesCount, pool.UsedInstancesCount));

            // Three gets from a pool holding two stored ducks make it create a third, so StoreAll
            // leaves three stored.
            var ducks = Enumerable.Range(0, 3).Select(_ => pool.Get()).ToList();
            pool.StoreAll();
            Assert.Equal((3, 0), (pool.StoredInstancesCount, pool.UsedInstancesCount));
            Assert.All(ducks, go => Assert.False(go.activeSelf));
            // Destroy removes the pool and destroys its objects, which then compare equal to null
            // through Unity's overloaded ==. A second Destroy of the same name returns false.
            Assert.True(manager.Destroy("ducks"));
            Assert.All(ducks, go => Assert.True(go == null));
            Assert.Null(manager["ducks"]);
            Assert.False(manager.Destroy("ducks"));
        }

        [Fact]
        public void StoringAnyInUseObjectKeepsTheOthersInUseAndDestroyAllEmptiesThePool()
        {
            var prefab = Inactive("Coin");
            prefab.AddComponent<Pooled>();
            // The pool is built directly, without a PoolManager, with a parent transform for its
            // instances.
            var pool = new GameObjectsPool(prefab, new GameObject("Coins").transform);
            var a = pool.Get();
            // Get(false) hands out the object without activating it.
            var b = pool.Get(false);
            var c = pool.Get();
            Assert.False(b.activeSelf);
            // InUseElements lists the newest first: c, b, a.
            Assert.Equal(new[] { c, b, a }, pool.InUseElements);
            // Storing b from the middle leaves c and a in use, in the same order.
            b.GetComponent<Pooled>().Storable.Store();
            Assert.Equal(new[] { c, a }, pool.InUseElements);
            c.GetComponent<Pooled>().Storable.Store();
            Assert.Equal(new[] { a }, pool.InUseElements);
            // The last stored object is handed out first: c, stored after b, comes back, so its
            // Init count reaches 2.
            Assert.Same(c, pool.Get());
            a.GetComponent<Pooled>().Storable.Store();
            Assert.Equal(new[] { c }, pool.InUseElements);
            // StoredElements also lists the most recently stored first, so a comes before b.
            Assert.Equal(new[] { a, b }, pool.StoredElements);
            Assert.Equal(2, c.GetComponent<Pooled>().Inits);

            pool.DestroyAll();
            Assert.Equal((0, 0), (pool.StoredInstancesCount, pool.UsedInstancesCount));
            Assert.Empty(pool.InUseElements);
            // DestroyAll empties both lists and destroys every instance, whether stored or in use.
            Assert.True(a == null && b == null && c == null);
        }

        [Fact]
        public void PresetsApplyAClampedPresetAndBlendTwo()
        {
            var presets = Inactive("Presets").AddComponent<TransformPresets>();
            var target = new GameObject("Target").transform;
            // With no presets, both Apply and Lerp return false.
            Assert.False(presets.Apply(0, target) || presets.Lerp(0, 1, 0.5f, target));
            // A rotation of 90° about z, written as (0, 0, √0.5, √0.5).
            var quarter = new Quaternion(0, 0, (float)Math.Sqrt(0.5), (float)Math.Sqrt(0.5));
            presets.Presets.Add(new TransformPresets.Preset(Vector3.zero, Vector3.one, Quaternion.identity));
            presets.Presets.Add(new TransformPresets.Preset(new Vector3(2, 4, 0), new Vector3(3, 3, 3), quarter));
            // Index 7 is clamped to the last preset, and -3 further down is clamped to the first.
            Assert.True(presets.Apply(7, target));
            Assert.True(target.localPosition == new Vector3(2, 4, 0) && target.localScale == new Vector3(3, 3, 3) && target.localRotation == quarter);
            presets.Apply(-3, target);
            Assert.True(target.localPosition == Vector3.zero && target.localRotation == Quaternion.identity);
            // Halfway between the presets, the position is (1, 2, 0), the scale is (2, 2, 2), and
            // the rotation is 45° about z, which is (0, 0, sin π/8, cos π/8).
            Assert.True(presets.Lerp(0, 1, 0.5f, target));
            Assert.True(target.localPosition == new Vector3(1, 2, 0) && target.localScale == new Vector3(2, 2, 2));
            Assert.True(target.localRotation == new Quaternion(0, 0, (float)Math.Sin(Math.PI / 8), (float)Math.Cos(Math.PI / 8)));

            var rectPresets = Inactive("Rect presets").AddComponent<RectTransformPresets>();
            var rect = (RectTransform)rectPresets.transform;
            Assert.False(rectPresets.Apply(0, rect));
            rectPresets.Presets.Add(new RectTransformPresets.Preset(new Vector2(0, 0), new Vector2(1, 1), new Vector2(0.5f, 0.5f)));
            rectPresets.Presets.Add(new RectTransformPresets.Preset(new Vector2(0.5f, 0), new Vector2(1, 0.5f), new Vector2(0, 0)));
            Assert.True(rectPresets.Apply(9, rect));
            Assert.True(rect.anchorMin == new Vector2(0.5f, 0) && rect.anchorMax == new Vector2(1, 0.5f) && rect.pivot == new Vector2(0, 0));
            // -1 is clamped to 0, then each field is blended halfway. anchorMin goes from (0,0)
            // toward (0.5,0), giving (0.25,0); anchorMax goes from (1,1) toward (1,0.5), giving
            // (1,0.75); the pivot gives (0.25,0.25).
            Assert.True(rectPresets.Lerp(-1, 1, 0.5f, rect));
            Assert.True(rect.anchorMin == new Vector2(0.25f, 0) && rect.anchorMax == new Vector2(1, 0.75f) && rect.pivot == new Vector2(0.25f, 0.25f));
        }

        [Fact]
        public void MeshSortingKeepsAValidLayerAndFallsBackToDefaultWithAWarning()
        {
            var go = new GameObject("Mesh");
            var meshRenderer = go.AddComponent<MeshRenderer>();
            var sorting = go.AddComponent<MeshSorting>();
            // LogCapture collects the log lines until it is disposed at the end of the test.
            using var log = new LogCapture();
            // The renderer is set to 3 first, so reading 0 afterwards shows that the setter wrote
            // the layer.
            meshRenderer.sortingLayerID = 3;
            sorting.SortingLayerId = 0;
            Assert.Equal((0, 0), (meshRenderer.sortingLayerID, log.Lines.Count));
            meshRenderer.sortingLayerID = 3;
            // Layer 5 is rejected: the renderer falls back to layer 0 and a single warning naming
            // the object is logged.
            sorting.SortingLayerId = 5;
            Assert.Equal(0, sorting.SortingLayerId);
            Assert.Equal("Warning: Mesh: This renderer has an invalid layer-id, resetting to default.", Assert.Single(log.Lines));
            // SortingOrder passes straight through to the renderer.
            sorting.SortingOrder = 7;
            Assert.Equal((7, 7), (meshRenderer.sortingOrder, sorting.SortingOrder));
        }

        [Fact]
        public void EncodedValuesKeepAndCompareTheirValues()
        {
            var five = new EncodedInt(5);
            Assert.True(five == 5 && five != 6 && five == new EncodedInt(5) && five != new EncodedInt(6));
            Assert.True(five >= new EncodedInt(5) && five <= new EncodedInt(5) && !(five >= new EncodedInt(6)) && !(five <= new EncodedInt(4)));
            // default(EncodedInt) can be read and gives 0.
            Assert.Equal(0, default(EncodedInt).Value);
            // Values survive a round trip through a single byte array and through the bytes of a
            // list, negatives included.
            Assert.True(EncodedInt.FromByteArray(EncodedInt.ToByteArray(five)) == 5);
            Assert.Equal(new[] { 5, -7 }, EncodedInt.GetEncodedInts(EncodedInt.GetBytes(new List<EncodedInt> { five, new EncodedInt(-7) })).Select(e => e.Value));
            var counter = five;
            // counter starts as a copy of five. ++ and += 10 bring it to 16 while five stays 5,
            // and 5 + 16 gives 21.
            counter++;
            counter.Value += 10;
            Assert.Equal((5, 16, 21), (five.Value, counter.Value, (five + counter).Value));
            // A separately built EncodedInt(5) finds the entry when looked up with five, so equal
            // values act as equal dictionary keys.
            var table = new Dictionary<EncodedInt, string> { [new EncodedInt(5)] = "five" };
            Assert.Equal("five", table[five]);

            var yes = new EncodedBool(true);
            Assert.True(yes.Value && yes == true && true == yes && yes == new EncodedBool(true) && yes != new EncodedBool(false));
            Assert.True(new EncodedBool() == false);
            // Equals accepts only another EncodedBool, so a bare true is not equal, although ==
            // true holds through the operator.
            Assert.True(yes.Equals(new EncodedBool(true)) && yes.Equals((object)new EncodedBool(true)) && !yes.Equals(new EncodedBool(false)) && !yes.Equals(null) && !yes.Equals(true));
            Assert.Equal(yes.GetHashCode(), new EncodedBool(true).GetHashCode());
            // An EncodedBool variable can hold null, and the operators accept null on either side.
            EncodedBool none = null;
            Assert.True(none == null && yes != null && !(yes == null) && !(none != null));
            // Setting Value to false makes it equal to a default EncodedBool.
            yes.Value = false;
            Assert.True(yes == false && yes != true && yes == new EncodedBool());
        }

        [Fact]
        public void TheVersionIsReadFromTheBundledFile()
        {
            Assert.Equal(new Version(1, 0, 0), StaticData.Version);
        }

        private static GameObject Inactive(string name, GameObject parent = null)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            // worldPositionStays is false, so a child keeps its local transform, and a null parent
            // leaves the object at the root.
            go.transform.SetParent(parent?.transform, false);
            return go;
        }

        /// <summary>
        /// Each frame uses the same delta time, so n frames of d advance time by n × d.
        /// </summary>
        private static void Steps(int frames, float deltaTime)
        {
            for (var i = 0; i < frames; i++)
            {
                EngineHost.Step(deltaTime);
            }
        }

        private static AttentionSign Sign(string key)
        {
            var go = Inactive("Sign");
            go.AddComponent<Image>();
            var sign = Scene.Wire(go.AddComponent<AttentionSign>(), "_key", key);
            go.SetActive(true);
            return sign;
        }

        private static T Mic<T>() where T : Component
        {
            // The AudioSource is added before the detector, so it is already on the object when
            // the detector starts on activation.
            var go = Inactive(typeof(T).Name);
            go.AddComponent<AudioSource>();
            var detector = go.AddComponent<T>();
            go.SetActive(true);
            return detector;
        }

        /// <summary>Runs the frames hearing blowing or silence; returns the count of detections after them.</summary>
        private static int Listen(int frames, bool blowing, Func<int> heard)
        {
            // Blowing is set before the frames run, so every frame in this call hears the same
            // input.
            Microphone.SetBlowing(blowing);
            Steps(frames, 1 / 30f);
            return heard();
        }

        /// <summary>The animation's private Frame array: target, duration or delay, and shown.</summary>
        private static Array Frames<T>(params (GameObject Target, float Time, bool Show)[] frames)
        {
            // Frame is a private nested type, so it is found with NonPublic flags and filled by
            // field name.
            var type = typeof(T).GetNestedType("Frame", BindingFlags.NonPublic);
            var array = Array.CreateInstance(type, frames.Length);
            for (var i = 0; i < frames.Length; i++)
            {
                var frame = Scene.Wire(Activator.CreateInstance(type), "Target", frames[i].Target);
                // Whichever of Duration and Delay the Frame type declares receives Time, and Show
                // is set only where the type has that field.
                Scene.Wire(frame, type.GetField("Duration") != null ? "Duration" : "Delay", frames[i].Time);
                if (type.GetField("Show") != null)
                {
                    Scene.Wire(frame, "Show", frames[i].Show);
                }
                array.SetValue(frame, i);
            }
            return array;
        }

        /// <summary>
        /// A test poolable that counts Init and Deinit calls and keeps the storable, so a test can
        /// return the object to its pool.
        /// </summary>
        public class Pooled : MonoBehaviour, IPoolableGameObject
        {
            public int Inits;
            public int Deinits;
            public IStorable Storable;

            public void Init(IStorable storable)
            {
                Inits++;
                Storable = storable;
            }

            public void Deinit() => Deinits++;
        }
    }
}
