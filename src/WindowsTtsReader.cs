/*
 * Reads text aloud with lip sync for a set of on-screen characters. Replies found in conversation
 * log files, or text appended to watched text files, are split into sentence blocks. Each block is
 * rendered to a WAV file and a viseme timing file, either by a long-running helper process
 * (kokoroProcess) or by a PowerShell script. It is then played through the AudioSource while five
 * vowel blend shapes on the speaking character follow the timings. Blocks move from speechQueue,
 * drained by one synthesis coroutine, into readySpeechQueue, drained by one playback coroutine, so
 * later sentences render while earlier ones play; TryStartQueuedSpeech restarts whichever
 * coroutine is idle. The same component keeps the character tiles: each has its own character
 * instance, render layer and camera viewport beside an IMGUI hub panel, and their layout is stored
 * as JSON in PlayerPrefs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace TestGirlTTS
{
    /// <summary>
    /// Order 12000 runs this component's Update and LateUpdate after scripts with lower order
    /// values, so the mouth weights written in LateUpdate are set after theirs in the same frame;
    /// RequireComponent guarantees the AudioSource that Awake fetches.
    /// </summary>
    [DefaultExecutionOrder(12_000)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    public sealed class WindowsTtsReader : MonoBehaviour
    {
        /// <summary>
        /// These PlayerPrefs keys are read once in Awake to seed the voice, volume, speed, pitch
        /// and watcher settings, and each numeric value is clamped there before use.
        /// </summary>
        private const string VoicePreferenceKey = "TestGirlTTS.WindowsVoice";
        private const string VolumePreferenceKey = "TestGirlTTS.Volume";
        private const string SpeedPreferenceKey = "TestGirlTTS.Speed";
        private const string PitchPreferenceKey = "TestGirlTTS.Pitch";
        private const string PitchRangePreferenceKey = "TestGirlTTS.PitchRange";
        private const string CodexWatcherPreferenceKey = "TestGirlTTS.CodexWatcherEnabled";
        private const string CodexThreadPreferenceKey = "TestGirlTTS.CodexThreadId";
        /// <summary>
        /// Holds the JSON form of EntourageLayoutState; SaveLayout writes it and LoadLayout reads
        /// it.
        /// </summary>
        private const string LayoutPreferenceKey = "Entourage.CharacterLayout.v1";
        /// <summary>
        /// Conversation id given to the first tile when none is saved under
        /// CodexThreadPreferenceKey, and again by SeedCurrentLayout.
        /// </summary>
        private const string DefaultCodexThreadId = "019f8540-8f88-76e3-9433-07b06813a3e2";
        /// <summary>
        /// Default text files that ApplyDefaultInputSource assigns when a tile's name or model
        /// matches one of two character names; any other tile keeps its current input source.
        /// </summary>
        private const string MiaTextFileDefault = @"D:\Projects\NeoSakura\NeoSakura\Story\Kay to Mia.txt";
        private const string KayTextFileDefault = @"D:\Projects\NeoSakura\NeoSakura\Story\Mia to Kay.txt";
        /// <summary>
        /// Scales the 0..1 vowel weights into blend shape percentages: at 72, a full weight of 1
        /// sets the shape to 72 out of 100.
        /// </summary>
        [SerializeField, Range(10f, 100f)] private float maximumMouthWeight = 72f;
        /// <summary>
        /// Prefabs are matched by name, ignoring case, in CreateStageTile and SetTileCharacter, and
        /// their names fill the model dropdown in the hub.
        /// </summary>
        [SerializeField] private GameObject[] additionalCharacterPrefabs;
        private AudioSource speechSource;
        /// <summary>
        /// Bindings for the A, E, I, O, U shapes of the character now speaking; BindLipSyncToTile
        /// rebinds them before each block plays. They take indices 0 to 4 of the weight arrays in
        /// that order.
        /// </summary>
        private BlendShapeBinding mouthA;
        private BlendShapeBinding mouthE;
        private BlendShapeBinding mouthI;
        private BlendShapeBinding mouthO;
        private BlendShapeBinding mouthU;
        /// <summary>
        /// Timing keys for the clip now playing, filled by LoadVisemes or, when the file has no
        /// viseme rows, by BuildFallbackVisemes from the word keys.
        /// </summary>
        private readonly List<VisemeKey> visemes = new List<VisemeKey>();
        private readonly List<WordKey> words = new List<WordKey>();
        /// <summary>
        /// targetWeights is rebuilt from the current viseme each frame, and currentWeights eases
        /// toward it so the mouth moves smoothly.
        /// </summary>
        private readonly float[] targetWeights = new float[5];
        private readonly float[] currentWeights = new float[5];
        /// <summary>
        /// speechQueue holds sentence blocks not yet synthesized; readySpeechQueue holds blocks
        /// whose files exist and that wait for playback.
        /// </summary>
        private readonly Queue<SpeechBlock> speechQueue = new Queue<SpeechBlock>();
        private readonly Queue<SpeechBlock> readySpeechQueue = new Queue<SpeechBlock>();
        private readonly List<EntourageTile> entourageTiles = new List<EntourageTile>();
        /// <summary>
        /// kokoroProcess is long-lived and takes one request line on stdin per block;
        /// windowsTtsProcess is started for one block and disposed when it exits.
        /// </summary>
        private Process kokoroProcess;
        private Process windowsTtsProcess;
        /// <summary>
        /// Each handle is non-null only while its coroutine runs, and TryStartQueuedSpeech starts a
        /// coroutine only when its handle is null, so at most one synthesis and one playback run at
        /// a time.
        /// </summary>
        private Coroutine synthesisRoutine;
        private Coroutine playbackRoutine;
        /// <summary>
        /// The block in each stage, kept outside the queues so skip, stop and tile deletion can
        /// still reach it.
        /// </summary>
        private SpeechBlock activeRenderBlock;
        private SpeechBlock activePlaybackBlock;
        private string status = "Paste text below, then press Read.";
        /// <summary>
        /// The display name is what tiles store and show, the engine name is passed to the speech
        /// engine, and the flag chooses the helper process (true) or the PowerShell script (false).
        /// </summary>
        private static readonly VoiceOption[] AvailableVoices = new[]
        {
            new VoiceOption("Natural Heart", "af_heart", true),
            new VoiceOption("Natural Bella", "af_bella", true),
            new VoiceOption("Natural Nicole", "af_nicole", true),
            new VoiceOption("Natural Sarah", "af_sarah", true),
            new VoiceOption("Natural Sky", "af_sky", true),
            new VoiceOption("Natural Jessica", "af_jessica", true),
            new VoiceOption("Windows Zira", "Microsoft Zira Desktop", false),
            new VoiceOption("Windows David", "Microsoft David Desktop", false),
            new VoiceOption("Windows Mark", "Microsoft Mark", false),
        };
        /// <summary>
        /// Index into AvailableVoices; EnqueueSpeech falls back to this voice when a tile's voice
        /// name matches no option.
        /// </summary>
        private int selectedVoiceIndex;
        /// <summary>
        /// -1 when there are no tiles; EnqueueSpeech(string) and SplitTile act on the tile at this
        /// index.
        /// </summary>
        private int selectedTileIndex;
        private bool codexWatcherEnabled;
        /// <summary>
        /// Stays false until the watcher's first full pass has finished, so that pass only records
        /// baselines.
        /// </summary>
        private bool codexWatcherStarted;
        private bool isSpeechPaused;
        /// <summary>
        /// Tells StopSpeech whether the helper process was busy with a request, in which case the
        /// helper is stopped and started again on the next request.
        /// </summary>
        private bool synthesisUsingKokoro;
        private string codexThreadId;
        /// <summary>
        /// File the helper creates once it is ready; GenerateKokoroSpeech waits for it before
        /// sending a request.
        /// </summary>
        private string kokoroReadyPath;
        private float voiceVolume;
        private float voiceSpeed;
        private float voicePitch;
        private float voicePitchRange;
        private readonly Queue<string> codexReplyQueue = new Queue<string>();
        /// <summary>
        /// Line counts already seen, keyed by "conversation id|log path" and compared ignoring
        /// case. The message id set, keyed by "conversation id|message id", keeps one message from
        /// being spoken twice even if it shows up in more than one log.
        /// </summary>
        private readonly Dictionary<string, int> codexReadLineCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> codexReadMessageIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Created on the first OnGUI call by EnsureGuiStyles.
        /// </summary>
        private Texture2D panelTexture;
        private Texture2D dropdownTexture;
        private GUIStyle panelStyle;
        private GUIStyle dropdownStyle;
        private GUIStyle textStyle;
        private GUIStyle statusStyle;
        private GUIStyle titleStyle;
        private GUIStyle tileStyle;
        private GUIStyle tileHeaderStyle;
        private GUIStyle accentButtonStyle;
        private GUIStyle secondaryButtonStyle;
        private GUIStyle addButtonStyle;
        private GUIStyle deleteButtonStyle;
        /// <summary>
        /// Camera.main, owned by the first tile; every new tile camera copies its settings and
        /// starting pose.
        /// </summary>
        private Camera primaryStageCamera;
        /// <summary>
        /// Tile whose viewport gets the highlight frame while its block plays.
        /// </summary>
        private EntourageTile activeSpeakerTile;
        /// <summary>
        /// Root searched by FindBlendShape; it starts as this GameObject and is moved to each
        /// speaking tile's character.
        /// </summary>
        private GameObject lipSyncRoot;
        private Texture2D speakerHighlightTexture;
        /// <summary>
        /// Paints the solid background of the canvas area behind the tile viewports; its culling
        /// mask of 0 draws nothing else.
        /// </summary>
        private Camera canvasClearCamera;
        /// <summary>
        /// Left-button drag state. The pointer and GUI rect are captured at mouse-down, and every
        /// drag event recomputes the rect from them, so rounding does not build up.
        /// </summary>
        private EntourageTile interactingCanvasTile;
        private CanvasDragMode canvasDragMode;
        private Vector2 canvasPointerStart;
        private Rect canvasRectStart;
        /// <summary>
        /// Middle-button pan state, captured the same way from the pan value at mouse-down.
        /// </summary>
        private EntourageTile panningCanvasTile;
        private Vector2 canvasPanPointerStart;
        private Vector2 canvasPanStart;
        /// <summary>
        /// Cursor textures drawn by CreateCanvasCursor and chosen by SetCanvasCursor.
        /// </summary>
        private Texture2D moveCursor;
        private Texture2D horizontalResizeCursor;
        private Texture2D verticalResizeCursor;
        private Texture2D diagonalDownResizeCursor;
        private Texture2D diagonalUpResizeCursor;
        /// <summary>
        /// At most one dropdown is open at a time across all tiles; opening either kind clears both
        /// fields first.
        /// </summary>
        private EntourageTile openModelDropdownTile;
        private EntourageTile openVoiceDropdownTile;
        /// <summary>
        /// Debounce state: MarkLayoutDirty sets both, and Update saves once unscaled time passes
        /// layoutSaveTime.
        /// </summary>
        private bool layoutDirty;
        private float layoutSaveTime;

        /// <summary>
        /// True only while the AudioSource is actually playing; a paused clip reads as not
        /// speaking.
        /// </summary>
        public bool IsSpeaking => speechSource != null && speechSource.isPlaying;
        /// <summary>
        /// Also counts pause and either running coroutine; ResumeSpeech uses it only to pick its
        /// status text.
        /// </summary>
        private bool IsBusy => isSpeechPaused || IsSpeaking || synthesisRoutine != null || playbackRoutine != null;

        /// <summary>
        /// The steps run in order: the first tile is created, InitializeStage binds it to this
        /// GameObject and the main camera, and LoadLayout then restores saved state onto that host
        /// tile. Blend shapes are found after that, and the watcher and helper start last.
        /// </summary>
        private void Awake()
        {
            // Keeps the player updating while unfocused, so the watcher coroutine and playback go
            // on in the background.
            Application.runInBackground = true;
            AudioListener.pause = false;
            Application.targetFrameRate = 60;
            // The saved value may be a display name or an engine name, compared ignoring case; a
            // value matching neither selects the first voice.
            string savedVoice = PlayerPrefs.GetString(VoicePreferenceKey, "Natural Heart");
            selectedVoiceIndex = Array.FindIndex(AvailableVoices, voice =>
                string.Equals(voice.DisplayName, savedVoice, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(voice.EngineName, savedVoice, StringComparison.OrdinalIgnoreCase));
            if (selectedVoiceIndex < 0) selectedVoiceIndex = 0;
            // Stored values are clamped to their ranges, e.g. a saved speed of 3 becomes 2 and a
            // pitch of 0.2 becomes 0.5.
            voiceVolume = Mathf.Clamp(PlayerPrefs.GetFloat(VolumePreferenceKey, 100f), 0f, 100f);
            voiceSpeed = Mathf.Clamp(PlayerPrefs.GetFloat(SpeedPreferenceKey, 1f), 0.5f, 2f);
            voicePitch = Mathf.Clamp(PlayerPrefs.GetFloat(PitchPreferenceKey, 1f), 0.5f, 1.5f);
            voicePitchRange = Mathf.Clamp(PlayerPrefs.GetFloat(PitchRangePreferenceKey, 1f), 0.5f, 1.5f);
            // The watcher is on unless the stored int is something other than 1.
            codexWatcherEnabled = PlayerPrefs.GetInt(CodexWatcherPreferenceKey, 1) == 1;
            codexThreadId = PlayerPrefs.GetString(CodexThreadPreferenceKey, DefaultCodexThreadId);
            // The host tile; its Name and ModelName both start as this name, and LoadLayout
            // compares ModelName with the saved model.
            entourageTiles.Add(new EntourageTile("Test Girl", AvailableVoices[selectedVoiceIndex].DisplayName, codexThreadId));

            // Spatial blend 0 plays the speech as 2D sound, so the listener's position does not
            // change its volume.
            speechSource = GetComponent<AudioSource>();
            speechSource.playOnAwake = false;
            speechSource.loop = false;
            speechSource.spatialBlend = 0f;
            // Must come before LoadLayout, because ApplyTileState and SetTileCharacter need the
            // host tile's layer and camera set.
            InitializeStage();
            LoadLayout();
            if (GetComponent<TestGirlPresenceMotion>() == null)
                gameObject.AddComponent<TestGirlPresenceMotion>();

            // lipSyncRoot is still null here, so FindBlendShape searches this GameObject's own
            // skinned meshes.
            mouthA = FindBlendShape("Fcl_MTH_A");
            mouthE = FindBlendShape("Fcl_MTH_E");
            mouthI = FindBlendShape("Fcl_MTH_I");
            mouthO = FindBlendShape("Fcl_MTH_O");
            mouthU = FindBlendShape("Fcl_MTH_U");
            lipSyncRoot = gameObject;

            // A missing shape is only reported; Set on an invalid binding does nothing, so speech
            // still plays without mouth movement.
            if (!mouthA.IsValid || !mouthE.IsValid || !mouthI.IsValid || !mouthO.IsValid || !mouthU.IsValid)
            {
                status = "Test Girl's A/E/I/O/U mouth shapes were not found.";
                Debug.LogError(status, this);
            }

            // The helper is started now so its warm-up overlaps startup instead of delaying the
            // first natural-voice block.
            StartCoroutine(WatchCodexReplies());
            StartKokoroServer();
            Debug.Log("CODEX_TTS_WATCHER: started; enabled=" + codexWatcherEnabled + "; task=" + codexThreadId);
        }

        /// <summary>
        /// Viewports are laid out first so they follow screen size changes in the same frame;
        /// queued replies are then handed to the selected tile before idle coroutines are
        /// restarted.
        /// </summary>
        private void Update()
        {
            LayoutStageTiles();
            // Unscaled time lets the save happen even when the time scale is 0.
            if (layoutDirty && Time.unscaledTime >= layoutSaveTime) SaveLayout();
            if (codexWatcherEnabled)
                while (codexReplyQueue.Count > 0)
                    EnqueueSpeech(codexReplyQueue.Dequeue());
            TryStartQueuedSpeech();
            // Clears a global audio pause set elsewhere, so playback does not stay silenced past
            // the next frame.
            if (AudioListener.pause) AudioListener.pause = false;
        }

        /// <summary>
        /// Each call pushes the save 0.35 s later, so a continuous drag saves once, 0.35 s after
        /// the last change.
        /// </summary>
        private void MarkLayoutDirty()
        {
            layoutDirty = true;
            layoutSaveTime = Time.unscaledTime + 0.35f;
        }

        /// <summary>
        /// Stores the tiles in list order. Order matters because LoadLayout restores entry 0 onto
        /// the host tile and camera depth follows the index.
        /// </summary>
        private void SaveLayout()
        {
            var tileStates = new EntourageTileState[entourageTiles.Count];
            for (int i = 0; i < entourageTiles.Count; i++)
            {
                var tile = entourageTiles[i];
                tileStates[i] = new EntourageTileState
                {
                    name = tile.Name,
                    modelName = tile.ModelName,
                    voiceName = tile.VoiceName,
                    voicePitch = tile.VoicePitch,
                    conversationId = tile.ConversationId,
                    useTextFile = tile.UseTextFile,
                    textFilePath = tile.TextFilePath,
                    inputSourceConfigured = tile.InputSourceConfigured,
                    expanded = tile.Expanded,
                    visible = tile.Visible,
                    poppedOut = tile.PoppedOut,
                    x = tile.CanvasRect.x,
                    y = tile.CanvasRect.y,
                    width = tile.CanvasRect.width,
                    height = tile.CanvasRect.height,
                    labelRed = tile.LabelColor.r,
                    labelGreen = tile.LabelColor.g,
                    labelBlue = tile.LabelColor.b,
                    labelAlpha = tile.LabelColor.a,
                    labelFont = (int)tile.LabelFont,
                    cameraPanX = tile.CameraPan.x,
                    cameraPanY = tile.CameraPan.y,
                    cameraZoom = tile.CameraZoom
                };
            }
            // version is not set here, so its field initializer of 1 is written, which is the only
            // value LoadLayout accepts.
            var layout = new EntourageLayoutState
            {
                muted = speechSource != null && speechSource.mute,
                tiles = tileStates
            };
            // PlayerPrefs.Save writes to disk at once instead of waiting for a normal shutdown.
            PlayerPrefs.SetString(LayoutPreferenceKey, JsonUtility.ToJson(layout));
            PlayerPrefs.Save();
            layoutDirty = false;
        }

        /// <summary>
        /// Rebuilds the tile list from saved JSON; any read failure or unexpected content leaves
        /// the single host tile from Awake as it is.
        /// </summary>
        private void LoadLayout()
        {
            // On first run there is no saved key, so a default layout is seeded and saved right
            // away, and later starts take the restore path.
            if (!PlayerPrefs.HasKey(LayoutPreferenceKey)) { SeedCurrentLayout(); SaveLayout(); return; }
            EntourageLayoutState layout;
            try { layout = JsonUtility.FromJson<EntourageLayoutState>(PlayerPrefs.GetString(LayoutPreferenceKey)); }
            catch { return; }
            // A missing tile array or a version other than 1 is ignored, and the current tile
            // stays.
            if (layout == null || layout.version != 1 || layout.tiles == null) return;
            if (speechSource != null) speechSource.mute = layout.muted;

            var hostTile = entourageTiles.Count > 0 ? entourageTiles[0] : null;
            // An empty saved list hides the host character's renderers and disables its camera
            // rather than destroying them, because the host object carries this component.
            if (layout.tiles.Length == 0)
            {
                if (hostTile?.Camera != null) hostTile.Camera.enabled = false;
                if (hostTile?.Character != null)
                    foreach (var renderer in hostTile.Character.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                entourageTiles.Clear();
                selectedTileIndex = -1;
                return;
            }
            // Saved entry 0 always goes to the host tile; its model is swapped only when the saved
            // model name differs, ignoring case.
            ApplyTileState(hostTile, layout.tiles[0]);
            if (!string.Equals(hostTile.ModelName, layout.tiles[0].modelName, StringComparison.OrdinalIgnoreCase))
                SetTileCharacter(hostTile, layout.tiles[0].modelName);

            // Every other entry is rebuilt from a prefab; when no prefab matches, that entry is
            // skipped and the restored list is shorter than the saved one.
            for (int i = 1; i < layout.tiles.Length; i++)
            {
                var state = layout.tiles[i];
                var tile = CreateStageTile(state.modelName, state.voiceName, state.conversationId);
                if (tile == null) continue;
                ApplyTileState(tile, state);
                entourageTiles.Add(tile);
            }
            // The selection is reset to the first tile, or to -1 when none is left.
            selectedTileIndex = entourageTiles.Count > 0 ? 0 : -1;
            LayoutStageTiles();
            layoutDirty = false;
        }

        /// <summary>
        /// Builds the first-run layout: the host tile on the right and a second character from a
        /// prefab on the left, both shown on the canvas.
        /// </summary>
        private void SeedCurrentLayout()
        {
            if (entourageTiles.Count == 0) return;
            var first = entourageTiles[0];
            first.Name = "Test Girl";
            first.VoiceName = "Natural Sarah";
            first.ConversationId = DefaultCodexThreadId;
            // Canvas rects are fractions of the canvas area measured from its bottom-left corner:
            // this one starts 42% across and 12% up and fills 42% by 70% of it.
            first.CanvasRect = new Rect(0.420f, 0.120f, 0.420f, 0.700f);
            first.Visible = true;
            first.PoppedOut = true;

            // Without the prefab, only the host tile is seeded.
            var mia = CreateStageTile("Mia", "Natural Heart", "019f704d-b699-7fb0-adce-0885553a81a7");
            if (mia == null) return;
            mia.Name = "Mia";
            mia.CanvasRect = new Rect(0.040f, 0.180f, 0.340f, 0.640f);
            mia.Visible = true;
            mia.PoppedOut = true;
            // Inserting at 0 makes the new tile entry 0 in the saved layout, so on the next start
            // LoadLayout applies its state to the host tile and swaps the host model to this
            // prefab. The former host entry is then rebuilt by CreateStageTile, which needs a
            // prefab of that name.
            entourageTiles.Insert(0, mia);
            selectedTileIndex = 0;
            LayoutStageTiles();
        }

        /// <summary>
        /// Copies one saved entry onto a live tile, replacing out-of-range or zero values with
        /// defaults; camera and character objects are not touched here.
        /// </summary>
        private static void ApplyTileState(EntourageTile tile, EntourageTileState saved)
        {
            if (tile == null || saved == null) return;
            // A blank saved name falls back to the model name, so the header button is never
            // empty.
            tile.Name = string.IsNullOrWhiteSpace(saved.name) ? saved.modelName : saved.name;
            tile.VoiceName = saved.voiceName;
            // Zero reads as unset and gives 1; other values are clamped, e.g. 2.0 becomes 1.5.
            tile.VoicePitch = saved.voicePitch > 0f ? Mathf.Clamp(saved.voicePitch, 0.5f, 1.5f) : 1f;
            tile.ConversationId = saved.conversationId;
            tile.UseTextFile = saved.useTextFile;
            tile.TextFilePath = saved.textFilePath ?? string.Empty;
            tile.InputSourceConfigured = saved.inputSourceConfigured;
            // Tiles whose input source was never chosen get the name-based defaults; a chosen
            // source is kept as saved.
            if (!tile.InputSourceConfigured) ApplyDefaultInputSource(tile);
            // Clearing the baseline makes WatchTextFile start from the file's current length on
            // its next pass, so text already in the file is not spoken.
            ResetTextFileBaseline(tile);
            tile.Expanded = saved.expanded;
            tile.Visible = saved.visible;
            tile.PoppedOut = saved.poppedOut;
            // Width and height are kept at 8% of the canvas or more, so a saved zero size still
            // leaves a rect that can be grabbed.
            tile.CanvasRect = new Rect(saved.x, saved.y, Mathf.Max(0.08f, saved.width), Mathf.Max(0.08f, saved.height));
            // Alpha 0 is taken as opaque, so a state with zeroed colour fields still shows its
            // label.
            tile.LabelColor = new Color(saved.labelRed, saved.labelGreen, saved.labelBlue, saved.labelAlpha <= 0f ? 1f : saved.labelAlpha);
            // An int outside the FontStyle values falls back to bold.
            tile.LabelFont = Enum.IsDefined(typeof(FontStyle), saved.labelFont) ? (FontStyle)saved.labelFont : FontStyle.Bold;
            tile.CameraPan = new Vector2(saved.cameraPanX, saved.cameraPanY);
            tile.CameraZoom = saved.cameraZoom > 0f ? saved.cameraZoom : 1f;
        }

        /// <summary>
        /// Only tiles created or re-modelled after this call use the new prefabs; a null array
        /// becomes empty, so every later lookup finds nothing.
        /// </summary>
        public void SetAdditionalCharacterPrefabs(GameObject[] prefabs)
        {
            additionalCharacterPrefabs = prefabs ?? Array.Empty<GameObject>();
        }

        /// <summary>
        /// Turns the main camera into the host tile's camera and adds the background camera.
        /// Without a main camera this returns early, no tile gets a camera, and LayoutStageTiles
        /// does nothing.
        /// </summary>
        private void InitializeStage()
        {
            primaryStageCamera = Camera.main;
            if (primaryStageCamera == null || entourageTiles.Count == 0) return;
            var first = entourageTiles[0];
            first.Character = gameObject;
            first.Camera = primaryStageCamera;
            // Each tile owns a layer, starting at 8 for the host, and its camera culls every other
            // layer, so each viewport shows only its own character.
            first.Layer = 8;
            first.UsesHostCharacter = true;
            first.OwnsPrimaryCamera = true;
            first.BaseCameraPosition = primaryStageCamera.transform.position;
            first.BaseCameraRotation = primaryStageCamera.transform.rotation;
            first.BaseCameraFieldOfView = primaryStageCamera.fieldOfView;
            SetLayerRecursively(first.Character, first.Layer);
            primaryStageCamera.cullingMask = 1 << first.Layer;

            // The background camera draws 100 depth units below the main camera, so it clears the
            // canvas before any tile camera renders on top.
            var clearCameraObj = new GameObject("Entourage Canvas Clear Camera");
            canvasClearCamera = clearCameraObj.AddComponent<Camera>();
            canvasClearCamera.clearFlags = CameraClearFlags.SolidColor;
            canvasClearCamera.backgroundColor = new Color(0.025f, 0.030f, 0.045f, 1f);
            canvasClearCamera.cullingMask = 0;
            canvasClearCamera.depth = primaryStageCamera.depth - 100f;
            LayoutStageTiles();
        }

        /// <summary>
        /// Maps each tile's canvas rect onto a screen viewport to the right of the hub. For a 1920
        /// px screen: 1920 × 0.333 = 639 is clamped to 520, plus 12 gives 532, so the canvas starts
        /// at 0.277 and is 0.723 wide; a tile at x 0.42 then starts at 0.277 + 0.42 × 0.723 ≈
        /// 0.581.
        /// </summary>
        private void LayoutStageTiles()
        {
            if (Screen.width <= 0 || primaryStageCamera == null) return;
            float hubWidth = Mathf.Clamp(Screen.width * 0.333f, 350f, 520f) + 12f;
            // The hub width must match DrawSakuraHub's hubWidth and DrawCanvasPopouts' canvas
            // start, or the labels and hit areas drift from the viewports.
            float canvasStart = Mathf.Clamp01(hubWidth / Screen.width);
            float canvasWidth = 1f - canvasStart;
            if (canvasClearCamera != null) canvasClearCamera.rect = new Rect(canvasStart, 0f, canvasWidth, 1f);
            for (int i = 0; i < entourageTiles.Count; i++)
            {
                var tile = entourageTiles[i];
                if (tile.Camera == null) continue;
                // A tile's camera renders only while it is both visible and popped out, so either
                // flag hides it.
                tile.Camera.enabled = tile.Visible && tile.PoppedOut;
                // Depth equals list index, so later tiles draw over earlier ones;
                // DrawCanvasPopouts brings a clicked tile to the front by moving it to the end of
                // the list.
                tile.Camera.depth = i;
                // Only x and width are scaled, because the canvas spans the full screen height.
                tile.Camera.rect = new Rect(canvasStart + tile.CanvasRect.x * canvasWidth, tile.CanvasRect.y, tile.CanvasRect.width * canvasWidth, tile.CanvasRect.height);
                ApplyTileCameraFraming(tile);
            }
        }

        /// <summary>
        /// Halves the selected tile's StageRect and gives the new tile the other half. For a
        /// vertical split of a full rect, the source becomes width 0.5 and the copy starts at x 0.5
        /// with width 0.5.
        /// </summary>
        private void SplitTile(bool vertical)
        {
            if (selectedTileIndex < 0 || selectedTileIndex >= entourageTiles.Count) return;
            var source = entourageTiles[selectedTileIndex];
            var split = CreateStageTile(source.Name, source.VoiceName, source.ConversationId);
            if (split == null) return;
            split.UseTextFile = source.UseTextFile;
            split.TextFilePath = source.TextFilePath;
            // The copy takes the source's input settings as an explicit choice, so saved defaults
            // are not applied to it later.
            split.InputSourceConfigured = true;
            ResetTextFileBaseline(split);
            if (vertical)
            {
                source.StageRect.width *= 0.5f;
                split.StageRect = new Rect(source.StageRect.x + source.StageRect.width, source.StageRect.y, source.StageRect.width, source.StageRect.height);
            }
            else
            {
                source.StageRect.height *= 0.5f;
                split.StageRect = new Rect(source.StageRect.x, source.StageRect.y + source.StageRect.height, source.StageRect.width, source.StageRect.height);
            }
            // The copy goes right after its source and becomes the selection.
            entourageTiles.Insert(selectedTileIndex + 1, split);
            selectedTileIndex++;
            LayoutStageTiles();
        }

        private EntourageTile CreateStageTile(string characterName, string voiceName, string conversationId)
        {
            // The layer is the lowest one from 8 that no tile holds, so a tile added after a
            // deletion never shares a layer with another.
            int layer = 8;
            while (entourageTiles.Exists(item => item.Layer == layer)) layer++;
            // The tile is built first, so name-based input defaults apply even when the prefab
            // lookup below fails and the tile is dropped.
            var tile = new EntourageTile(characterName, voiceName, conversationId) { Layer = layer };
            ApplyDefaultInputSource(tile);
            var prefab = Array.Find(additionalCharacterPrefabs ?? Array.Empty<GameObject>(), item => item != null && string.Equals(item.name, characterName, StringComparison.OrdinalIgnoreCase));
            // Returns null with a status message when no prefab matches; every caller checks for
            // null.
            if (prefab == null) { status = characterName + " is not available in this scene yet."; return null; }
            var character = Instantiate(prefab);
            if (character.GetComponent<TestGirlPresenceMotion>() == null)
                character.AddComponent<TestGirlPresenceMotion>();
            character.name = characterName + " tile";
            SetLayerRecursively(character, tile.Layer);
            var cameraObj = new GameObject(characterName + " Tile Camera");
            var camera = cameraObj.AddComponent<Camera>();
            // CopyFrom brings over the main camera's projection, clear settings and depth, and
            // also its culling mask, which is why the mask is set again two lines below.
            camera.CopyFrom(primaryStageCamera);
            camera.transform.SetPositionAndRotation(primaryStageCamera.transform.position, primaryStageCamera.transform.rotation);
            camera.cullingMask = 1 << tile.Layer;
            tile.Character = character;
            tile.Camera = camera;
            // The starting pose and field of view are the fixed base that ApplyTileCameraFraming
            // offsets for pan and zoom.
            tile.BaseCameraPosition = camera.transform.position;
            tile.BaseCameraRotation = camera.transform.rotation;
            tile.BaseCameraFieldOfView = camera.fieldOfView;
            return tile;
        }

        /// <summary>
        /// Gives a tile a text-file source when its name or model matches one of two characters. It
        /// marks the source as configured in every case, so later restores keep the saved choice
        /// instead of reapplying defaults.
        /// </summary>
        private static void ApplyDefaultInputSource(EntourageTile tile)
        {
            if (tile == null) return;
            if (string.Equals(tile.ModelName, "Mia", StringComparison.OrdinalIgnoreCase) || string.Equals(tile.Name, "Mia", StringComparison.OrdinalIgnoreCase))
            {
                tile.UseTextFile = true;
                tile.TextFilePath = MiaTextFileDefault;
            }
            else if (string.Equals(tile.ModelName, "Kay", StringComparison.OrdinalIgnoreCase) || string.Equals(tile.Name, "Kay", StringComparison.OrdinalIgnoreCase))
            {
                tile.UseTextFile = true;
                tile.TextFilePath = KayTextFileDefault;
            }
            tile.InputSourceConfigured = true;
            ResetTextFileBaseline(tile);
        }

        /// <summary>
        /// Makes WatchTextFile treat the file as unseen on its next pass, so the file's current end
        /// becomes the new starting point.
        /// </summary>
        private static void ResetTextFileBaseline(EntourageTile tile)
        {
            if (tile == null) return;
            tile.ObservedTextFilePath = null;
            tile.TextFileOffset = 0;
            tile.TextFileInitialized = false;
        }

        /// <summary>
        /// Rebuilds the pose from the base values each time, so pan and zoom never accumulate. Pan
        /// moves along the base camera's right and up axes in world units, and zoom divides the
        /// field of view, e.g. a base of 30° at zoom 2 gives 15°. The clamped zoom is stored back
        /// on the tile.
        /// </summary>
        private static void ApplyTileCameraFraming(EntourageTile tile)
        {
            if (tile?.Camera == null) return;
            tile.CameraZoom = Mathf.Clamp(tile.CameraZoom, 0.45f, 3f);
            tile.Camera.transform.rotation = tile.BaseCameraRotation;
            tile.Camera.transform.position = tile.BaseCameraPosition + tile.BaseCameraRotation * Vector3.right * tile.CameraPan.x + tile.BaseCameraRotation * Vector3.up * tile.CameraPan.y;
            tile.Camera.fieldOfView = tile.BaseCameraFieldOfView / tile.CameraZoom;
        }

        /// <summary>
        /// Swaps the tile's character for a new prefab instance; nothing happens when the name
        /// already matches or no prefab is found.
        /// </summary>
        private void SetTileCharacter(EntourageTile tile, string characterName)
        {
            if (tile == null || string.Equals(tile.ModelName, characterName, StringComparison.OrdinalIgnoreCase)) return;
            var prefab = Array.Find(additionalCharacterPrefabs ?? Array.Empty<GameObject>(), item => item != null && string.Equals(item.name, characterName, StringComparison.OrdinalIgnoreCase));
            if (prefab == null) { status = characterName + " is not available in this scene yet."; return; }
            if (tile.Character != null)
            {
                // The host character is this GameObject, which carries this component, so it is
                // only hidden; destroying it would destroy the component too.
                if (tile.UsesHostCharacter)
                    foreach (var renderer in tile.Character.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                else
                    Destroy(tile.Character);
            }
            var character = Instantiate(prefab);
            character.name = characterName + " tile";
            if (character.GetComponent<TestGirlPresenceMotion>() == null)
                character.AddComponent<TestGirlPresenceMotion>();
            // The new instance takes the tile's layer so the tile camera, which culls every other
            // layer, can see it.
            SetLayerRecursively(character, tile.Layer);
            tile.ModelName = characterName;
            tile.Character = character;
            tile.UsesHostCharacter = false;
            LayoutStageTiles();
        }

        /// <summary>
        /// Adds a tile built from the host character's default prefab, using the current fallback
        /// voice. Its empty conversation id makes the watcher skip it until an id or text file is
        /// set.
        /// </summary>
        private void AddCharacterTile()
        {
            var tile = CreateStageTile("Test Girl", AvailableVoices[selectedVoiceIndex].DisplayName, string.Empty);
            if (tile == null) return;
            tile.Name = "New Character";
            tile.Expanded = true;
            tile.Visible = true;
            tile.PoppedOut = true;
            tile.CanvasRect = new Rect(0.12f, 0.15f, 0.42f, 0.7f);
            entourageTiles.Add(tile);
            selectedTileIndex = entourageTiles.Count - 1;
            LayoutStageTiles();
        }

        /// <summary>
        /// Besides the steps in the existing comment, the host character and primary camera are
        /// only hidden and disabled, because this component lives on the host object.
        /// </summary>
        private void DeleteCharacterTile(EntourageTile tile)
        {
            if (tile == null) return;
            // Speech is stopped first so playback never refers to a destroyed character. The
            // tile's waiting replies are skipped, so none of them plays after it is gone.
            if (activeSpeakerTile == tile) StopSpeech();
            foreach (var queue in new[] { speechQueue, readySpeechQueue })
                foreach (var block in queue) if (block.Tile == tile) block.Response.SkipRequested = true;
            if (activeRenderBlock?.Tile == tile) activeRenderBlock.Response.SkipRequested = true;
            if (tile.UsesHostCharacter)
            {
                if (tile.Camera != null) tile.Camera.enabled = false;
                foreach (var renderer in tile.Character.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            }
            else if (tile.Character != null)
            {
                Destroy(tile.Character);
            }
            if (tile.Camera != null)
            {
                if (tile.OwnsPrimaryCamera) tile.Camera.enabled = false;
                else Destroy(tile.Camera.gameObject);
            }
            entourageTiles.Remove(tile);
            // The selection is clamped into the shortened list's range.
            selectedTileIndex = Mathf.Clamp(selectedTileIndex, 0, entourageTiles.Count - 1);
            LayoutStageTiles();
        }

        /// <summary>
        /// Cameras cull by layer, so every child object must share the tile's layer to show up in
        /// its viewport.
        /// </summary>
        private static void SetLayerRecursively(GameObject target, int layer)
        {
            if (target == null) return;
            target.layer = layer;
            foreach (Transform child in target.transform) SetLayerRecursively(child.gameObject, layer);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Losing focus needs no action here, since runInBackground keeps coroutines running.
            if (!hasFocus)
            {
                return;
            }

            // Resuming speech after alt-tab can otherwise leave the resumed
            // coroutine waiting behind Unity's global audio pause flag.
            if (AudioListener.pause)
            {
                AudioListener.pause = false;
            }

            TryStartQueuedSpeech();
        }

        /// <summary>
        /// When the app returns from a pause, a loaded clip is unpaused so playback continues.
        /// </summary>
        private void OnApplicationPause(bool pauseStatus)
        {
            if (!pauseStatus && speechSource != null && speechSource.clip != null)
            {
                speechSource.UnPause();
            }
        }

        /// <summary>
        /// Mouth weights are written after every Update, so the lip sync state for this frame is
        /// the last one applied.
        /// </summary>
        private void LateUpdate()
        {
            UpdateLipSync();
        }

        /// <summary>
        /// GUI.changed turns true when any control changes its value during this pass, so any edit
        /// in the hub schedules a debounced save.
        /// </summary>
        private void OnGUI()
        {
            EnsureGuiStyles();
            DrawActiveSpeakerHighlight();
            DrawSakuraHub();
            if (GUI.changed) MarkLayoutDirty();

        }

        private void DrawSakuraHub()
        {
            // The panel uses the same width formula as LayoutStageTiles without its 12 px margin,
            // so the panel ends just left of where the canvas viewports start.
            float hubWidth=Mathf.Clamp(Screen.width*0.333f,350f,520f); var panel=new Rect(12,12,hubWidth-18,Screen.height-24); GUI.Box(panel,GUIContent.none,panelStyle);
            GUI.Label(new Rect(panel.x+12,panel.y+9,160,24),"ENTOURAGE",titleStyle); if(GUI.Button(new Rect(panel.xMax-126,panel.y+7,26,24),"+",addButtonStyle))AddCharacterTile();
            // Hides every tile on the canvas while keeping its popped-out flag, so the single-tile
            // toggle shows it again.
            if(GUI.Button(new Rect(panel.xMax-96,panel.y+7,26,24),"◉",secondaryButtonStyle)) foreach(var v in entourageTiles)v.Visible=false;
            // The note button toggles mute, which SaveLayout stores; the arrow button clears both
            // visibility flags on every tile.
            if(GUI.Button(new Rect(panel.xMax-66,panel.y+7,26,24),"♪",secondaryButtonStyle))speechSource.mute=!speechSource.mute; if(GUI.Button(new Rect(panel.xMax-36,panel.y+7,26,24),"↶",secondaryButtonStyle)) foreach(var v in entourageTiles){v.Visible=false;v.PoppedOut=false;}
            // Five equal buttons fill the row with 4 px gaps: for a 502 px panel each is (502 − 16
            // − 16) / 5 = 94 px wide.
            float left=panel.x+8,y=panel.y+38,gap=4,width=(panel.width-16-gap*4)/5; if(GUI.Button(new Rect(left,y,width,26),"Pause",secondaryButtonStyle))PauseSpeech();if(GUI.Button(new Rect(left+(width+gap),y,width,26),"Resume",secondaryButtonStyle))ResumeSpeech();if(GUI.Button(new Rect(left+(width+gap)*2,y,width,26),"Stop",secondaryButtonStyle))StopSpeech();if(GUI.Button(new Rect(left+(width+gap)*3,y,width,26),new GUIContent("Skip","Skip the entire current response."),secondaryButtonStyle))SkipCurrentResponse();if(GUI.Button(new Rect(left+(width+gap)*4,y,width,26),new GUIContent("Next","Skip only the current WAV block."),secondaryButtonStyle))SkipCurrentWave();
            float top=panel.y+72;
            // A collapsed tile is 32 px tall and an expanded one 210 px, plus the height of
            // whichever dropdown is open; with three prefabs the model list is 3 × 24 + 4 = 76 px,
            // and opening it adds 80 px.
            for(int i=0;i<entourageTiles.Count;i++){var tile=entourageTiles[i];var characterOptions=Array.ConvertAll(Array.FindAll(additionalCharacterPrefabs??Array.Empty<GameObject>(),item=>item!=null),item=>item.name);float modelListHeight=characterOptions.Length*24+4;float modelOpenHeight=openModelDropdownTile==tile?modelListHeight+4:0;float voiceOpenHeight=openVoiceDropdownTile==tile?AvailableVoices.Length*24+4:0;float h=tile.Expanded?210+modelOpenHeight+voiceOpenHeight:32;var box=new Rect(panel.x+8,top,panel.width-16,h);GUI.Box(box,GUIContent.none,tileStyle);
                var header=new Rect(box.x+4,box.y+4,box.width-8,24);
                // Right-clicking a header switches the label between two preset colours and
                // toggles bold, then consumes the event so no button reacts to it.
                if(Event.current.type==EventType.ContextClick && header.Contains(Event.current.mousePosition)){tile.LabelColor=tile.LabelColor.b>tile.LabelColor.r?new Color(1f,0.41f,1f):new Color(0.35f,0.91f,1f);tile.LabelFont=tile.LabelFont==FontStyle.Bold?FontStyle.Normal:FontStyle.Bold;Event.current.Use();}
                // Both flags are set to the same new value, so the button shows or hides the tile
                // in one click whichever flag was off.
                bool showOnCanvas=tile.Visible&&tile.PoppedOut;if(GUI.Button(new Rect(header.x,header.y,25,header.height),showOnCanvas?"◉":"○",secondaryButtonStyle)){bool visible=!tile.Visible||!tile.PoppedOut;tile.Visible=visible;tile.PoppedOut=visible;LayoutStageTiles();}
                // The list was just changed, so the loop stops instead of drawing the tiles that
                // follow from stale indices.
                if(GUI.Button(new Rect(header.x+28,header.y,25,header.height),"×",deleteButtonStyle)){DeleteCharacterTile(tile);break;}
                if(GUI.Button(new Rect(header.x+56,header.y,header.width-56,header.height),tile.Name,tileHeaderStyle)) tile.Expanded=!tile.Expanded;
                if(tile.Expanded){tile.Name=GUI.TextField(new Rect(box.x+8,box.y+36,box.width-16,24),tile.Name,textStyle);
                    float ry=box.y+64;
                    // Opening one dropdown closes the other, so tile height counts at most one
                    // list at a time.
                    if(GUI.Button(new Rect(box.x+8,ry,box.width-16,24),tile.ModelName+"  ▾",secondaryButtonStyle))
                    {
                        openModelDropdownTile=openModelDropdownTile==tile?null:tile;
                        openVoiceDropdownTile=null;
                    }
                    ry+=28;
                    if(openModelDropdownTile==tile)
                    {
                        var r=new Rect(box.x+8,ry,box.width-16,modelListHeight);
                        GUI.Box(r,GUIContent.none,dropdownStyle);
                        for(int m=0;m<characterOptions.Length;m++)
                            if(GUI.Button(new Rect(r.x+4,r.y+2+m*24,r.width-8,22),characterOptions[m],secondaryButtonStyle))
                            {
                                // SetTileCharacter makes the swap and re-layouts; the name label
                                // is left as it was.
                                SetTileCharacter(tile,characterOptions[m]);
                                openModelDropdownTile=null;
                            }
                        ry+=modelListHeight+4;
                    }
                    if(GUI.Button(new Rect(box.x+8,ry,box.width-16,24),tile.VoiceName+"  ▾",secondaryButtonStyle))
                    {
                        openVoiceDropdownTile=openVoiceDropdownTile==tile?null:tile;
                        openModelDropdownTile=null;
                    }
                    ry+=28;

                    if(openVoiceDropdownTile==tile)
                    {
                        float listHeight=AvailableVoices.Length*24;
                        var r=new Rect(box.x+8,ry,box.width-16,listHeight);
                        GUI.Box(r,GUIContent.none,dropdownStyle);
                        for(int v=0;v<AvailableVoices.Length;v++)
                            if(GUI.Button(new Rect(r.x+4,r.y+2+v*24,r.width-8,22),AvailableVoices[v].DisplayName,secondaryButtonStyle))
                            {
                                tile.VoiceName=AvailableVoices[v].DisplayName;
                                openVoiceDropdownTile=null;
                            }
                        ry+=listHeight+4;
                    }
                    GUI.Label(new Rect(box.x+8,ry+2,42,22),"Pitch",statusStyle);
                    // The slider writes pitch straight to the tile; blocks queued earlier keep the
                    // pitch captured when they were enqueued.
                    var nextTilePitch=GUI.HorizontalSlider(new Rect(box.x+54,ry+7,box.width-126,18),tile.VoicePitch,0.5f,1.5f);
                    GUI.Label(new Rect(box.xMax-66,ry+2,58,22),nextTilePitch.ToString("0.00",CultureInfo.InvariantCulture)+"x",statusStyle);
                    if(!Mathf.Approximately(nextTilePitch,tile.VoicePitch)){tile.VoicePitch=nextTilePitch;MarkLayoutDirty();}
                    ry+=28;

                    // The two toggles act as a radio pair. With the text file on, the left toggle
                    // shows off and a click returns true, which gives false and switches to the
                    // id; with the id on, it shows on and a click gives false and false, so the
                    // active choice can't be clicked off.
                    bool nextUseTextFile=!GUI.Toggle(new Rect(box.x+8,ry,(box.width-20)*0.5f,24),!tile.UseTextFile,"Codex ID",secondaryButtonStyle)&&tile.UseTextFile;
                    nextUseTextFile=GUI.Toggle(new Rect(box.center.x+2,ry,(box.width-20)*0.5f,24),nextUseTextFile,"Text file",secondaryButtonStyle);
                    if(nextUseTextFile!=tile.UseTextFile)
                    {
                        tile.UseTextFile=nextUseTextFile;
                        tile.InputSourceConfigured=true;
                        // Switching source resets the file baseline, so text already in the file
                        // is not spoken when the file source is chosen.
                        ResetTextFileBaseline(tile);
                        MarkLayoutDirty();
                    }
                    ry+=28;

                    if(tile.UseTextFile)
                    {
                        string oldPath=tile.TextFilePath??string.Empty;
                        var nextPath=GUI.TextField(new Rect(box.x+8,ry,box.width-88,24),oldPath,textStyle);
                        // Any path edit, even a single typed character, resets the baseline, so
                        // the watcher starts over from the end of the new file.
                        if(!string.Equals(nextPath,tile.TextFilePath,StringComparison.Ordinal))
                        {
                            tile.TextFilePath=nextPath;
                            tile.InputSourceConfigured=true;
                            ResetTextFileBaseline(tile);
                            MarkLayoutDirty();
                        }
                        if(GUI.Button(new Rect(box.xMax-76,ry,68,24),"Browse",secondaryButtonStyle))
                        {
                            // The dialog runs in a child process read to its end here, so the GUI
                            // waits until the dialog closes.
                            string selected=BrowseForTextFile(tile.TextFilePath);
                            if(!string.IsNullOrWhiteSpace(selected))
                            {
                                tile.TextFilePath=selected;
                                tile.InputSourceConfigured=true;
                                ResetTextFileBaseline(tile);
                                MarkLayoutDirty();
                            }
                        }
                    }
                    else
                    {
                        // Editing the id takes effect on the watcher's next pass; ids are matched
                        // inside log file names, so a partial id can match other logs.
                        tile.ConversationId=GUI.TextField(new Rect(box.x+8,ry,box.width-88,24),tile.ConversationId,textStyle);
                        if(GUI.Button(new Rect(box.xMax-76,ry,68,24),"Paste",secondaryButtonStyle))
                        {
                            // The clipboard text is trimmed, so a pasted id with a trailing
                            // newline still matches log file names.
                            tile.ConversationId=(GUIUtility.systemCopyBuffer??string.Empty).Trim();
                            tile.InputSourceConfigured=true;
                            MarkLayoutDirty();
                        }
                    }
                }
                // Tiles stack downward with a 6 px gap under each.
                top+=h+6;
            }
            // The status line sits at the bottom of the hub panel, below the tiles.
            GUI.Label(new Rect(panel.x+12,panel.yMax-34,panel.width-24,26),status,statusStyle);
            // Drawn after the hub, so the labels and cursor handling for the canvas come last in
            // this GUI pass.
            DrawCanvasPopouts(hubWidth);
        }

        /// <summary>
        /// Handles moving, resizing, panning and zooming tiles on the canvas, then draws their name
        /// labels. The hit test walks the list from the end, because the last tile renders on top,
        /// so the topmost tile under the pointer wins.
        /// </summary>
        private void DrawCanvasPopouts(float hubWidth)
        {
            var evt=Event.current;
            // This start must equal the canvas start in LayoutStageTiles, or clicks land off the
            // visible viewports.
            var canvas=new Rect(hubWidth+12,0,Mathf.Max(1,Screen.width-hubWidth-12),Screen.height);
            EntourageTile hovered=null;
            CanvasDragMode hoverMode=CanvasDragMode.None;
            for(int i=entourageTiles.Count-1;i>=0;i--)
            {
                var tile=entourageTiles[i];
                if(!tile.Visible||!tile.PoppedOut||tile.Camera==null) continue;
                var mode=HitTestCanvasRect(CanvasToGuiRect(tile.CanvasRect,canvas),evt.mousePosition);
                if(mode!=CanvasDragMode.None){hovered=tile;hoverMode=mode;break;}
            }
            // Left-click starts a move or resize and brings the tile to the front by moving it to
            // the end of the list; that changes its camera depth and its position in the saved
            // layout.
            if(evt.type==EventType.MouseDown&&evt.button==0&&hovered!=null)
            {
                interactingCanvasTile=hovered; canvasDragMode=hoverMode; canvasPointerStart=evt.mousePosition; canvasRectStart=CanvasToGuiRect(hovered.CanvasRect,canvas);
                entourageTiles.Remove(hovered);entourageTiles.Add(hovered);selectedTileIndex=entourageTiles.Count-1;LayoutStageTiles();evt.Use();
            }
            else if(evt.type==EventType.MouseDown&&evt.button==2&&hovered!=null)
            {
                // Middle-click starts a pan and records the tile's pan at that moment.
                panningCanvasTile=hovered; canvasPanPointerStart=evt.mousePosition; canvasPanStart=hovered.CameraPan;
                entourageTiles.Remove(hovered);entourageTiles.Add(hovered);selectedTileIndex=entourageTiles.Count-1;LayoutStageTiles();evt.Use();
            }
            else if(evt.type==EventType.MouseDrag&&evt.button==0&&interactingCanvasTile!=null)
            {
                // The offset is measured from mouse-down and applied to the starting rect, then
                // turned back into canvas fractions.
                var delta=evt.mousePosition-canvasPointerStart;
                var rect=ResizeOrMoveCanvasRect(canvasRectStart,delta,canvasDragMode,canvas);
                interactingCanvasTile.CanvasRect=GuiToCanvasRect(rect,canvas);
                LayoutStageTiles();
                MarkLayoutDirty();
                evt.Use();
            }
            else if(evt.type==EventType.MouseDrag&&evt.button==2&&panningCanvasTile!=null)
            {
                var delta=evt.mousePosition-canvasPanPointerStart;
                // At zoom 1, a 100 px drag pans 0.15 world units; at zoom 2 only 0.075. x is
                // negated because GUI x and camera right both grow rightward, while GUI y grows
                // down, so in both axes the content follows the pointer.
                float sensitivity=0.0015f/Mathf.Max(0.45f,panningCanvasTile.CameraZoom);
                panningCanvasTile.CameraPan=canvasPanStart+new Vector2(-delta.x*sensitivity,delta.y*sensitivity);
                ApplyTileCameraFraming(panningCanvasTile);
                MarkLayoutDirty();
                evt.Use();
            }
            else if(evt.type==EventType.MouseUp&&evt.button==0&&interactingCanvasTile!=null)
            {
                interactingCanvasTile=null;
                canvasDragMode=CanvasDragMode.None;
                evt.Use();
            }
            else if(evt.type==EventType.MouseUp&&evt.button==2&&panningCanvasTile!=null)
            {
                panningCanvasTile=null;
                evt.Use();
            }
            else if(evt.type==EventType.ScrollWheel&&hovered!=null)
            {
                // Each wheel step scales zoom by e^(−0.08·dy): dy = 3 gives ×0.79 (wider view), dy
                // = −3 gives ×1.27, clamped to 0.45..3.
                hovered.CameraZoom=Mathf.Clamp(hovered.CameraZoom*Mathf.Exp(-evt.delta.y*0.08f),0.45f,3f);
                ApplyTileCameraFraming(hovered);
                MarkLayoutDirty();
                evt.Use();
            }
            // An active pan shows the move cursor, an active drag keeps its mode's cursor, and
            // otherwise the hover mode is used.
            SetCanvasCursor(panningCanvasTile!=null?CanvasDragMode.Move:interactingCanvasTile!=null?canvasDragMode:hoverMode);
            foreach(var tile in entourageTiles)
            {
                if(!tile.Visible||!tile.PoppedOut||tile.Camera==null) continue;
                var rect=CanvasToGuiRect(tile.CanvasRect,canvas);
                // A style is built per label each pass so each tile can have its own colour and
                // font style.
                var style=new GUIStyle(titleStyle){normal={textColor=tile.LabelColor},fontStyle=tile.LabelFont};
                GUI.Label(new Rect(rect.x+6,rect.y+4,rect.width-12,24),tile.Name,style);
            }
        }

        /// <summary>
        /// Camera viewports put y = 0 at the bottom and GUI puts it at the top, so y is flipped:
        /// with a 1080 px canvas, y 0.12 and height 0.7 give a GUI top of (1 − 0.82) × 1080 ≈ 194
        /// px.
        /// </summary>
        private static Rect CanvasToGuiRect(Rect normalized, Rect canvas)
        {
            return new Rect(
                canvas.x+normalized.x*canvas.width,
                canvas.y+(1f-normalized.y-normalized.height)*canvas.height,
                normalized.width*canvas.width,
                normalized.height*canvas.height);
        }

        /// <summary>
        /// The inverse of CanvasToGuiRect; the position is clamped into the canvas and the size to
        /// 8%..100% of it.
        /// </summary>
        private static Rect GuiToCanvasRect(Rect rect, Rect canvas)
        {
            return new Rect(
                Mathf.Clamp01((rect.x-canvas.x)/canvas.width),
                Mathf.Clamp01(1f-(rect.y-canvas.y+rect.height)/canvas.height),
                Mathf.Clamp(rect.width/canvas.width,0.08f,1f),
                Mathf.Clamp(rect.height/canvas.height,0.08f,1f));
        }

        /// <summary>
        /// An edge counts when the pointer is within 10 px of it on either side. Corners are tested
        /// before single edges, so a pointer near both the left and top edges resizes diagonally; a
        /// pointer away from all edges but inside the rect moves it.
        /// </summary>
        private static CanvasDragMode HitTestCanvasRect(Rect rect, Vector2 pointer)
        {
            const float edgeThreshold=10f;
            var expanded=new Rect(rect.xMin-edgeThreshold,rect.yMin-edgeThreshold,rect.width+edgeThreshold*2f,rect.height+edgeThreshold*2f);
            if(!expanded.Contains(pointer)) return CanvasDragMode.None;
            bool left=Mathf.Abs(pointer.x-rect.xMin)<=edgeThreshold;
            bool right=Mathf.Abs(pointer.x-rect.xMax)<=edgeThreshold;
            bool top=Mathf.Abs(pointer.y-rect.yMin)<=edgeThreshold;
            bool bottom=Mathf.Abs(pointer.y-rect.yMax)<=edgeThreshold;
            if(left&&top) return CanvasDragMode.TopLeft;
            if(right&&top) return CanvasDragMode.TopRight;
            if(left&&bottom) return CanvasDragMode.BottomLeft;
            if(right&&bottom) return CanvasDragMode.BottomRight;
            if(left) return CanvasDragMode.Left;
            if(right) return CanvasDragMode.Right;
            if(top) return CanvasDragMode.Top;
            if(bottom) return CanvasDragMode.Bottom;
            return rect.Contains(pointer)?CanvasDragMode.Move:CanvasDragMode.None;
        }

        /// <summary>
        /// A move clamps the whole rect inside the bounds. Edge drags move only that edge, keeping
        /// at least 120 px width and 100 px height: dragging the left edge of a rect spanning
        /// 100..400 by +250 stops at 280.
        /// </summary>
        private static Rect ResizeOrMoveCanvasRect(Rect start, Vector2 delta, CanvasDragMode mode, Rect bounds)
        {
            const float minimum=120f;
            const float minimumHeight=100f;
            var rect=start;
            if(mode==CanvasDragMode.Move)
            {
                rect.x=Mathf.Clamp(start.x+delta.x,bounds.xMin,bounds.xMax-start.width);
                rect.y=Mathf.Clamp(start.y+delta.y,bounds.yMin,bounds.yMax-start.height);
                return rect;
            }
            if(mode==CanvasDragMode.Left||mode==CanvasDragMode.TopLeft||mode==CanvasDragMode.BottomLeft) rect.xMin=Mathf.Clamp(start.xMin+delta.x,bounds.xMin,start.xMax-minimum);
            if(mode==CanvasDragMode.Right||mode==CanvasDragMode.TopRight||mode==CanvasDragMode.BottomRight) rect.xMax=Mathf.Clamp(start.xMax+delta.x,start.xMin+minimum,bounds.xMax);
            if(mode==CanvasDragMode.Top||mode==CanvasDragMode.TopLeft||mode==CanvasDragMode.TopRight) rect.yMin=Mathf.Clamp(start.yMin+delta.y,bounds.yMin,start.yMax-minimumHeight);
            if(mode==CanvasDragMode.Bottom||mode==CanvasDragMode.BottomLeft||mode==CanvasDragMode.BottomRight) rect.yMax=Mathf.Clamp(start.yMax+delta.y,start.yMin+minimumHeight,bounds.yMax);
            return rect;
        }

        /// <summary>
        /// The cursor's hotspot is its centre, (16, 16); a null texture restores the system cursor.
        /// </summary>
        private void SetCanvasCursor(CanvasDragMode mode)
        {
            Texture2D cursor=mode switch
            {
                CanvasDragMode.Move=>moveCursor,
                CanvasDragMode.Left or CanvasDragMode.Right=>horizontalResizeCursor,
                CanvasDragMode.Top or CanvasDragMode.Bottom=>verticalResizeCursor,
                CanvasDragMode.TopLeft or CanvasDragMode.BottomRight=>diagonalDownResizeCursor,
                CanvasDragMode.TopRight or CanvasDragMode.BottomLeft=>diagonalUpResizeCursor,
                _=>null
            };
            Cursor.SetCursor(cursor,cursor==null?Vector2.zero:new Vector2(16,16),CursorMode.Auto);
        }

        private void EnqueueSpeech(string text)
        {
            // Text with no target goes to the selected tile; when there are no tiles it is
            // dropped.
            EnqueueSpeech(SelectedTile(), text);
        }

        /// <summary>
        /// Splits text into sentence blocks that share one SpeechResponse, so gating and skip act
        /// on the whole reply. VoiceOption is a struct, so a failed Array.Find returns a default
        /// with a null display name, which selects the fallback voice. The tile's pitch is captured
        /// now.
        /// </summary>
        private void EnqueueSpeech(EntourageTile tile, string text)
        {
            if (tile == null || string.IsNullOrWhiteSpace(text)) return;
            var option = Array.Find(AvailableVoices, option => option.DisplayName == tile.VoiceName);
            if (string.IsNullOrEmpty(option.DisplayName)) option = AvailableVoices[selectedVoiceIndex];
            var sentences = SplitSpeechSentences(text);
            if (sentences.Count == 0) return;
            var response = new SpeechResponse { TotalBlocks = sentences.Count };
            foreach (string sentence in sentences) speechQueue.Enqueue(new SpeechBlock(sentence, option, tile.VoicePitch, tile, response));
            // The status counts every queued block except the first, across all replies.
            status = speechQueue.Count > 1 ? string.Format("Queued {0} more blocks.", speechQueue.Count - 1) : "Queued.";
            TryStartQueuedSpeech();
        }

        /// <summary>
        /// Breaks after a period that is followed by whitespace, the end of the text, or a closing
        /// quote. "He said "Go." then left" gives "He said "Go."" and "then left."; "3.5" stays
        /// whole because the period is followed by a digit.
        /// </summary>
        private static List<string> SplitSpeechSentences(string text)
        {
            var sentences = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return sentences;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '.') continue;
                int end = i + 1;
                bool boundary = end >= text.Length || char.IsWhiteSpace(text[end]);
                if (!boundary && IsClosingQuote(text[end])) { end++; boundary = true; }
                if (!boundary) continue;
                AddSpeechSentence(sentences, text.Substring(start, end - start));
                start = end;
                while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
                // Sets i to just before the first non-space character, so the loop's increment
                // resumes scanning there.
                i = start - 1;
            }
            if (start < text.Length) AddSpeechSentence(sentences, text.Substring(start));
            return sentences;
        }

        private static bool IsClosingQuote(char value) => value is '"' or '”' or '’' or '\'';

        /// <summary>
        /// Trims each piece and adds a final period unless it already ends in one, or in a period
        /// followed by a closing quote.
        /// </summary>
        private static void AddSpeechSentence(List<string> sentences, string sentence)
        {
            string clean = sentence?.Trim();
            if (string.IsNullOrWhiteSpace(clean)) return;
            sentences.Add(clean.EndsWith(".", StringComparison.Ordinal) || (clean.Length > 1 && IsClosingQuote(clean[clean.Length - 1]) && clean[clean.Length - 2] == '.') ? clean : clean + ".");
        }

        private EntourageTile SelectedTile()
        {
            if (selectedTileIndex < 0 || selectedTileIndex >= entourageTiles.Count) return null;
            return entourageTiles[selectedTileIndex];
        }

        /// <summary>
        /// Nothing new starts while paused. Playback also waits until the head block's reply passes
        /// CanStartResponse.
        /// </summary>
        private void TryStartQueuedSpeech()
        {
            if (isSpeechPaused) return;
            if (synthesisRoutine == null && speechQueue.Count > 0)
            {
                synthesisRoutine = StartCoroutine(RenderQueuedSpeech());
            }

            if (playbackRoutine == null && readySpeechQueue.Count > 0 &&
                CanStartResponse(readySpeechQueue.Peek().Response))
            {
                playbackRoutine = StartCoroutine(PlayQueuedSpeech());
            }
        }

        /// <summary>
        /// A reply of two or more blocks waits until two are rendered before its first plays, so
        /// the next sentence is ready when the first ends. A three-block reply with 1 ready waits;
        /// with 2 it starts. Once a reply has started, any ready block of it plays.
        /// </summary>
        private static bool CanStartResponse(SpeechResponse response)
        {
            if (response == null) return true;
            if (response.PlaybackStarted) return true;
            int required = response.TotalBlocks <= 1 ? 1 : 2;
            return response.ReadyBlocks >= required;
        }

        /// <summary>
        /// Only the AudioSource is paused. Synthesis keeps running, the playback loop waits on
        /// isSpeechPaused, and TryStartQueuedSpeech starts nothing until resume.
        /// </summary>
        private void PauseSpeech()
        {
            if (isSpeechPaused)
            {
                status = "Already paused.";
                return;
            }
            if (synthesisRoutine == null && playbackRoutine == null &&
                (speechSource == null || !speechSource.isPlaying))
            {
                status = "Nothing is playing to pause.";
                return;
            }

            speechSource?.Pause();
            isSpeechPaused = true;
            status = "Paused.";
        }

        private void ResumeSpeech()
        {
            if (!isSpeechPaused)
            {
                status = "Playback is not paused.";
                return;
            }
            isSpeechPaused = false;
            if (speechSource != null && speechSource.clip != null)
            {
                speechSource.UnPause();
            }
            status = IsBusy || speechQueue.Count > 0 ? "Resumed." : "Ready.";
            // isSpeechPaused is false here; the restart happens only when no clip is loaded, since
            // otherwise the waiting playback coroutine continues the UnPaused clip.
            if (!isSpeechPaused && speechSource != null && !speechSource.isPlaying &&
                speechSource.clip == null)
            {
                TryStartQueuedSpeech();
            }
        }

        /// <summary>
        /// Picks the reply to skip in this order: the playing block's, the next ready block's, the
        /// rendering block's, then the next queued block's. The flag also makes the synthesis and
        /// playback coroutines drop any of its blocks they hold.
        /// </summary>
        private void SkipCurrentResponse()
        {
            var response = activePlaybackBlock?.Response
                ?? (readySpeechQueue.Count > 0 ? readySpeechQueue.Peek().Response : null)
                ?? activeRenderBlock?.Response
                ?? (speechQueue.Count > 0 ? speechQueue.Peek().Response : null);
            if (response == null) { status = "No response to skip."; return; }

            response.SkipRequested = true;
            RemoveResponseBlocks(speechQueue, response, false);
            RemoveResponseBlocks(readySpeechQueue, response, true);
            if (activePlaybackBlock?.Response == response)
            {
                activePlaybackBlock.SkipRequested = true;
                // Stopping the source ends the playback loop in PlaySpeech at once instead of
                // waiting for the clip to finish.
                speechSource?.Stop();
            }
            status = "Skipped current response.";
            TryStartQueuedSpeech();
        }

        /// <summary>
        /// Skips one block, trying in turn the playing one, the next ready one, the one rendering,
        /// then the next unrendered one. Counts are lowered so CanStartResponse still sees the
        /// right numbers for the rest of that reply.
        /// </summary>
        private void SkipCurrentWave()
        {
            if (activePlaybackBlock != null)
            {
                activePlaybackBlock.SkipRequested = true;
                speechSource?.Stop();
                status = "Skipped current WAV.";
                return;
            }
            if (readySpeechQueue.Count > 0)
            {
                var block = readySpeechQueue.Dequeue();
                block.Response.ReadyBlocks = Mathf.Max(0, block.Response.ReadyBlocks - 1);
                block.Response.TotalBlocks = Mathf.Max(0, block.Response.TotalBlocks - 1);
                CleanupSpeechBlock(block);
                status = "Skipped next WAV.";
                TryStartQueuedSpeech();
                return;
            }
            if (activeRenderBlock != null)
            {
                activeRenderBlock.SkipRequested = true;
                status = "Skipping current WAV after synthesis finishes.";
                return;
            }
            if (speechQueue.Count > 0)
            {
                // A block not yet synthesized has no files, so only the reply's total is lowered.
                var block = speechQueue.Dequeue();
                block.Response.TotalBlocks = Mathf.Max(0, block.Response.TotalBlocks - 1);
                status = "Skipped next WAV.";
                TryStartQueuedSpeech();
                return;
            }
            status = "No WAV to skip.";
        }

        /// <summary>
        /// Rotates the queue once, so other replies' blocks keep their order while this reply's
        /// blocks are removed and their files deleted.
        /// </summary>
        private static void RemoveResponseBlocks(Queue<SpeechBlock> queue, SpeechResponse response, bool ready)
        {
            int count = queue.Count;
            for (int i = 0; i < count; i++)
            {
                var block = queue.Dequeue();
                if (block.Response != response) queue.Enqueue(block);
                else
                {
                    if (ready) response.ReadyBlocks = Mathf.Max(0, response.ReadyBlocks - 1);
                    CleanupSpeechBlock(block);
                }
            }
        }

        /// <summary>
        /// Polls every 0.8 s of real time. Text-file tiles are handled by WatchTextFile, and id
        /// tiles scan each matching log. A log seen for the first time only records its line count,
        /// even if it appears after startup, so its earlier lines are not spoken.
        /// </summary>
        private IEnumerator WatchCodexReplies()
        {
            while (true)
            {
                foreach (var tile in entourageTiles)
                {
                    if (tile.UseTextFile)
                    {
                        WatchTextFile(tile);
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(tile.ConversationId)) continue;
                    foreach (var logPath in FindCodexThreadLogs(tile.ConversationId))
                    {
                        string logKey = tile.ConversationId + "|" + logPath;
                        if (!codexReadLineCounts.ContainsKey(logKey))
                        {
                            // Establish a baseline at startup. Existing conversation history is never spoken.
                            codexReadLineCounts[logKey] = CountLines(logPath);
                        }
                        else if (codexWatcherStarted && codexWatcherEnabled)
                        {
                            ReadNewCodexReplies(logPath, logKey, tile);
                        }
                    }
                }
                // Set after the whole first pass, so every log found then gets a baseline before
                // any reading starts.
                codexWatcherStarted = true;
                yield return new WaitForSecondsRealtime(0.8f);
            }
        }

        /// <summary>
        /// Speaks only text appended since the last pass. The first sight of a path records its
        /// length and speaks nothing; a file that shrank is read again from the start. E.g. a
        /// 120-byte baseline followed by a 40-byte append reads bytes 120..160 and stores 160.
        /// </summary>
        private void WatchTextFile(EntourageTile tile)
        {
            string path = tile.TextFilePath?.Trim();
            // A missing file clears the baseline, so when it appears again its existing contents
            // are skipped.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                ResetTextFileBaseline(tile);
                return;
            }

            try
            {
                // The sharing flags let another process keep writing to, renaming or deleting the
                // file while it is read here.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (!tile.TextFileInitialized || !string.Equals(tile.ObservedTextFilePath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        tile.ObservedTextFilePath = path;
                        tile.TextFileOffset = stream.Length;
                        tile.TextFileInitialized = true;
                        return;
                    }

                    if (stream.Length < tile.TextFileOffset) tile.TextFileOffset = 0;
                    if (stream.Length == tile.TextFileOffset) return;

                    stream.Seek(tile.TextFileOffset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        string appended = reader.ReadToEnd();
                        // The offset is a byte count, so reading resumes exactly at the new end on
                        // the next pass.
                        tile.TextFileOffset = stream.Length;
                        if (!string.IsNullOrWhiteSpace(appended))
                        {
                            EnqueueSpeech(tile, appended);
                            Debug.Log("ENTOURAGE_TEXT_WATCHER: queued appended text for " + tile.Name + ".");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("ENTOURAGE_TEXT_WATCHER: could not read " + path + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Shows a Windows open-file dialog through PowerShell and returns the chosen path, or an
        /// empty string on cancel or any error. -STA runs PowerShell on a single-threaded apartment
        /// thread, which Windows Forms dialogs require.
        /// </summary>
        private static string BrowseForTextFile(string currentPath)
        {
            string initialDirectory = string.Empty;
            try
            {
                initialDirectory = File.Exists(currentPath)
                    ? Path.GetDirectoryName(currentPath)
                    : Directory.Exists(currentPath) ? currentPath : string.Empty;
            }
            catch { }
            // Doubling single quotes keeps the folder path inside the PowerShell single-quoted
            // string.
            string escaped = (initialDirectory ?? string.Empty).Replace("'", "''");
            string command = "Add-Type -AssemblyName System.Windows.Forms; $dialog = New-Object System.Windows.Forms.OpenFileDialog; $dialog.Filter = 'Text files (*.txt)|*.txt|All files (*.*)|*.*'; $dialog.InitialDirectory = '" + escaped + "'; if ($dialog.ShowDialog() -eq [System.Windows.Forms.DialogResult]::OK) { [Console]::Out.Write($dialog.FileName) }";
            // -EncodedCommand expects Base64 of UTF-16LE text, so the script needs no command-line
            // quoting.
            string encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -STA -EncodedCommand " + encodedCommand,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            try
            {
                using (var process = Process.Start(startInfo))
                {
                    if (process == null) return string.Empty;
                    string selection = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return selection.Trim();
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Lazily yields every .jsonl file whose name contains the id, anywhere under a sessions
        /// folder in the user profile; a missing folder, a blank id or a search error yields
        /// nothing.
        /// </summary>
        private static IEnumerable<string> FindCodexThreadLogs(string threadId)
        {
            string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".codex","sessions");
            if (!Directory.Exists(root) || string.IsNullOrWhiteSpace(threadId)) yield break;
            string[] paths;
            try { paths = Directory.GetFiles(root, "*" + threadId + "*.jsonl", SearchOption.AllDirectories); }
            catch { yield break; }
            foreach (var path in paths) yield return path;
        }

        /// <summary>
        /// Gives the baseline line count, or 0 after logging a warning when the file can't be read.
        /// </summary>
        private static int CountLines(string path)
        {
            try { return ReadAllLinesShared(path).Length; }
            catch (Exception error)
            {
                Debug.LogWarning("CODEX_TTS_WATCHER: could not establish baseline: " + error.Message);
                return 0;
            }
        }

        /// <summary>
        /// Reads the whole log again and handles only lines past the stored count. Each new line
        /// must be a JSON response item holding an assistant message with an id not yet seen for
        /// this conversation; its text is cleaned and queued for the tile.
        /// </summary>
        private void ReadNewCodexReplies(string path, string key, EntourageTile tile)
        {
            string[] lines;
            try { lines = ReadAllLinesShared(path); }
            catch (Exception error)
            {
                Debug.LogWarning("CODEX_TTS_WATCHER: could not read task log: " + error.Message);
                return;
            }

            // A key without a count starts at the end, so nothing old is spoken; a log shorter
            // than its count is read again from the start.
            int start = codexReadLineCounts.TryGetValue(key, out int previousCount) ? previousCount : lines.Length;
            if (lines.Length < start) start = 0;
            codexReadLineCounts[key] = lines.Length;
            if (lines.Length > start) Debug.Log("CODEX_TTS_WATCHER: processing " + (lines.Length - start) + " new log lines.");
            for (int i = start; i < lines.Length; i++)
            {
                CodexLogEntry entry;
                // Lines that fail to parse are skipped, so one broken line does not stop the rest.
                try { entry = JsonUtility.FromJson<CodexLogEntry>(lines[i]); }
                catch { continue; }
                if (entry?.type != "response_item") continue;
                if (entry.payload?.type != "message" || entry.payload.role != "assistant") continue;
                if (string.IsNullOrEmpty(entry.payload.id) || !codexReadMessageIds.Add(tile.ConversationId + "|" + entry.payload.id)) continue;
                string text = ExtractCodexReply(entry.payload.content);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    EnqueueSpeech(tile, text);
                    Debug.Log("CODEX_TTS_WATCHER: queued assistant reply " + entry.payload.id);
                }
            }
        }

        /// <summary>
        /// Joins the non-blank output_text parts with line breaks, then cuts the citation tail and
        /// strips symbols.
        /// </summary>
        private static string ExtractCodexReply(CodexLogContent[] content)
        {
            if (content == null) return string.Empty;
            var text=new StringBuilder();
            foreach (var piece in content)
            {
                if (piece?.type != "output_text" || string.IsNullOrWhiteSpace(piece.text)) continue;
                if (text.Length > 0) text.AppendLine();
                text.Append(piece.text.Trim());
            }
            return RemoveCodexApostrophes(RemoveCodexMemoryCitation(text.ToString()));
        }

        private static string RemoveCodexMemoryCitation(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply)) return string.Empty;
            // Everything from the first citation tag onward is dropped, ignoring case.
            int index = reply.IndexOf("<oai-mem-citation>", StringComparison.OrdinalIgnoreCase);
            string cleaned = index >= 0 ? reply.Substring(0, index) : reply;
            return cleaned.Trim();
        }

        /// <summary>
        /// Respells a few first-person contractions and removes characters used for markup, e.g.
        /// "**Done** `x`" becomes "Done x".
        /// </summary>
        private static string RemoveCodexApostrophes(string reply)
        {
            if (string.IsNullOrEmpty(reply)) return string.Empty;
            return reply
                .Replace("I'll", "I will")
                .Replace("I’ll", "I will")
                .Replace("I'm", "eyem")
                .Replace("I’m", "eyem")
                .Replace("*", string.Empty)
                .Replace("`", string.Empty)
                .Replace("_", string.Empty)
                .Replace("~", string.Empty)
                .Replace("#", string.Empty)
                .Replace("|", string.Empty);
        }

        /// <summary>
        /// Read-write sharing lets the log be read while another process still has it open for
        /// writing; the encoding is detected from a byte order mark, with UTF-8 otherwise.
        /// </summary>
        private static string[] ReadAllLinesShared(string path)
        {
            var lines = new List<string>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null) lines.Add(line);
                return lines.ToArray();
            }
        }

        /// <summary>
        /// JsonUtility maps JSON keys to these field names, so the names must match the log format
        /// exactly; keys absent from a line leave fields null.
        /// </summary>
        [Serializable] private sealed class CodexLogEntry { public string type; public CodexLogPayload payload; }
        [Serializable] private sealed class CodexLogPayload { public string type; public string id; public string role; public CodexLogContent[] content; }
        [Serializable] private sealed class CodexLogContent { public string type; public string text; }
        /// <summary>
        /// LoadLayout rejects any layout whose version is not 1.
        /// </summary>
        [Serializable] private sealed class EntourageLayoutState
        {
            public int version = 1;
            public bool muted;
            public EntourageTileState[] tiles = Array.Empty<EntourageTileState>();
        }
        /// <summary>
        /// Plain serializable copy of a tile. Canvas values are fractions of the canvas area, and
        /// labelFont stores the FontStyle as an int.
        /// </summary>
        [Serializable] private sealed class EntourageTileState
        {
            public string name;
            public string modelName;
            public string voiceName;
            public float voicePitch;
            public string conversationId;
            public bool useTextFile;
            public string textFilePath;
            public bool inputSourceConfigured;
            public bool expanded;
            public bool visible;
            public bool poppedOut;
            public float x,y,width,height,labelRed,labelGreen,labelBlue,labelAlpha,cameraPanX,cameraPanY,cameraZoom;
            public int labelFont;
        }

        /// <summary>
        /// Renders blocks one at a time until the queue is empty. A block skipped while rendering
        /// is deleted and taken off its reply's total; a block with files joins the ready queue; a
        /// failed one has a null Stem and is only taken off the total.
        /// </summary>
        private IEnumerator RenderQueuedSpeech()
        {
            while (speechQueue.Count > 0)
            {
                var block = speechQueue.Dequeue();
                activeRenderBlock = block;
                yield return RenderSpeech(block);
                activeRenderBlock = null;
                if (block.SkipRequested || block.Response.SkipRequested)
                {
                    CleanupSpeechBlock(block);
                    block.Response.TotalBlocks = Mathf.Max(0, block.Response.TotalBlocks - 1);
                }
                else if (!string.IsNullOrEmpty(block.Stem))
                {
                    block.Response.ReadyBlocks++;
                    readySpeechQueue.Enqueue(block);
                }
                else
                {
                    block.Response.TotalBlocks = Mathf.Max(0, block.Response.TotalBlocks - 1);
                }
            }
            // The handle is cleared before TryStartQueuedSpeech, so blocks enqueued meanwhile can
            // start a new synthesis run.
            synthesisRoutine = null;
            TryStartQueuedSpeech();
        }

        /// <summary>
        /// Plays ready blocks in order. It ends when the queue is empty or the head's reply isn't
        /// ready to start, and TryStartQueuedSpeech restarts it when another block becomes ready.
        /// </summary>
        private IEnumerator PlayQueuedSpeech()
        {
            while (readySpeechQueue.Count > 0)
            {
                if (!CanStartResponse(readySpeechQueue.Peek().Response)) break;
                var block = readySpeechQueue.Dequeue();
                // A block skipped after rendering is removed here without playing, and its files
                // are deleted.
                if (block.SkipRequested || block.Response.SkipRequested)
                {
                    block.Response.ReadyBlocks = Mathf.Max(0, block.Response.ReadyBlocks - 1);
                    block.Response.TotalBlocks = Mathf.Max(0, block.Response.TotalBlocks - 1);
                    CleanupSpeechBlock(block);
                    continue;
                }
                // Once set, the rest of this reply's blocks play as soon as each is ready, without
                // the two-block look-ahead.
                block.Response.PlaybackStarted = true;
                block.Response.ReadyBlocks = Mathf.Max(0, block.Response.ReadyBlocks - 1);
                activePlaybackBlock = block;
                yield return PlaySpeech(block);
                CleanupSpeechBlock(block);
                activePlaybackBlock = null;
            }
            playbackRoutine = null;
            TryStartQueuedSpeech();
        }

        /// <summary>
        /// Writes the block's text under a GUID-named stem in the temp cache and runs the chosen
        /// engine to produce the .wav and .visemes.tsv files next to it. When either file is
        /// missing, the status shows the first line of any error file and the stem is cleared,
        /// which marks the block as failed.
        /// </summary>
        private IEnumerator RenderSpeech(SpeechBlock block)
        {
            string stem = Path.Combine(Application.temporaryCachePath, "entourage-tts-" + Guid.NewGuid().ToString("N"));
            block.Stem = stem;
            string textPath = stem + ".txt";
            string wavePath = stem + ".wav";
            string visemePath = stem + ".visemes.tsv";
            string errorPath = stem + ".error.txt";
            string donePath = stem + ".done";
            VoiceOption selectedVoice = block.Voice;
            string speechText = ApplyPronunciationRules(block.Text);
            // Written as UTF-8 without a byte order mark, so the engine does not read a BOM as
            // part of the text.
            File.WriteAllText(textPath, speechText, new UTF8Encoding(false));

            if (selectedVoice.IsKokoro)
            {
                synthesisUsingKokoro=true;
                yield return GenerateKokoroSpeech(textPath, wavePath, visemePath, errorPath, donePath, selectedVoice.EngineName);
            }

            if (!selectedVoice.IsKokoro)
            {
                synthesisUsingKokoro=false;
                yield return GenerateWindowsSpeech(textPath, wavePath, visemePath, errorPath, selectedVoice.EngineName, block.Pitch);
            }

            if (!File.Exists(wavePath) || !File.Exists(visemePath))
            {
                status = File.Exists(errorPath)
                    ? "Speech failed: " + FirstLine(File.ReadAllText(errorPath))
                    : "The speech engine did not produce audio.";
                CleanupSpeechBlock(block);
                block.Stem = null;
                yield break;
            }
        }

        /// <summary>
        /// Points lip sync at the block's character, loads its visemes, reads the WAV through a
        /// file URI into a clip, and plays it until it ends, the pause is lifted and it stops, or a
        /// skip is requested.
        /// </summary>
        private IEnumerator PlaySpeech(SpeechBlock block)
        {
            string wavePath=block.Stem+".wav"; string visemePath=block.Stem+".visemes.tsv";
            BindLipSyncToTile(block.Tile);
            activeSpeakerTile = block.Tile;
            LoadVisemes(visemePath, out string voiceName);
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(wavePath).AbsoluteUri, AudioType.WAV))
            {
                yield return request.SendWebRequest();
                // A skip during loading ends here; PlayQueuedSpeech still deletes the files
                // afterwards.
                if (block.SkipRequested || block.Response.SkipRequested)
                {
                    activeSpeakerTile=null;
                    yield break;
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    status = "Could not load generated speech: " + request.error;
                    activeSpeakerTile = null;
                    yield break;
                }
                speechSource.clip = DownloadHandlerAudioClip.GetContent(request);
            }

            // With no viseme rows, timings are estimated from the WORD rows or the block text
            // spread over the clip length.
            if (visemes.Count == 0) BuildFallbackVisemes(block.Text, speechSource.clip.length);
            status = string.IsNullOrEmpty(voiceName) ? "Speaking…" : "Speaking with " + voiceName + "…";
            // Pitch is applied here only for helper voices; the Windows script receives pitch as
            // an argument. Lip sync reads the source's clip time, so visemes stay aligned when
            // pitch changes the playback rate.
            speechSource.pitch = block.Voice.IsKokoro ? block.Pitch : 1f;
            // A block that reaches this point during a pause is started and paused at once, so
            // ResumeSpeech's UnPause continues it from the beginning.
            if (isSpeechPaused)
            {
                speechSource.Play();
                speechSource.Pause();
                status = "Paused.";
            }
            else
            {
                speechSource.Play();
            }
            // The loop below keeps waiting while paused even though isPlaying is false then, and
            // ends when the clip stops or a skip is requested.
            synthesisUsingKokoro=false;
            while ((speechSource.isPlaying || isSpeechPaused) && !(block.SkipRequested || block.Response.SkipRequested)) yield return null;
            // Clearing the clip lets ResumeSpeech tell an idle source from a paused one.
            speechSource.clip = null;
            speechSource.pitch = 1f;
            activeSpeakerTile = null;
        }

        private static string ApplyPronunciationRules(string text)
        {
            text=text??string.Empty;
            // Codex terminal punctuation may arrive as typographic quotes. Plain apostrophes
            // make every contraction and possessive eligible for the word-specific rules below.
            text=Regex.Replace(text,"[\u2018\u2019\u02BC\uFF07]","'");
            // Voice-specific word respellings.
            text=Regex.Replace(text,@"\bMech\b","Meck",RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bI['’]ll\b","aisle",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\byou['’]re\b","your",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            // Keep these before the generic contraction expansions below.
            text=Regex.Replace(text,@"\bI['’]m\b","eyem",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bhe['’]s\b","he is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bshe['’]s\b","she is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bit['’]s\b","it is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwe['’]re\b","we are",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bthey['’]re\b","they are",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bthey'd\b","they would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwe'd\b","we would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bthere['’]s\b","there is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bthat['’]s\b","that is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwhat['’]s\b","what is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwhere['’]s\b","where is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwho['’]s\b","who is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwhen['’]s\b","when is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwhy['’]s\b","why is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bhow['’]s\b","how is",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);

            // Common contractions.
            text=Regex.Replace(text,@"\byou['’]ll\b","you will",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bI['’]ll\b","I will",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bhe['’]ll\b","he will",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bshe['’]ll\b","she will",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            // The optional s makes the pattern match both "it'll" and "its'll".
            text=Regex.Replace(text,@"\bits?['’]ll\b","it will",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwe['’]ll\b","wheel",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bthey['’]ll\b","they will",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\byou['’]d\b","you would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bI['’]d\b","I would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bhe['’]d\b","he would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bshe['’]d\b","she would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bits?['’]d\b","it would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwe['’]d\b","we would",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwe['’]ve\b","we have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\byou['’]ve\b","you have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bthey['’]ve\b","they have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwho['’]ve\b","who have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwhat['’]ve\b","what have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwhy['’]ve\b","why have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwhere['’]ve\b","where have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bgonna\b","going to",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bain['’]t\b","are not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bcan['’]t\b","cannot",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwon['’]t\b","will not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwould['’]ve\b","would have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bcould['’]ve\b","could have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bshould['’]ve\b","should have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bmight['’]ve\b","might have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bmust['’]ve\b","must have",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bdoesn['’]t\b","does not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bdon['’]t\b","do not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bdidn['’]t\b","did not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bhasn['’]t\b","has not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bhaven['’]t\b","have not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bhadn['’]t\b","had not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bisn['’]t\b","is not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\baren['’]t\b","are not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bwasn['’]t\b","was not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bweren['’]t\b","were not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bneedn['’]t\b","need not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bmustn['’]t\b","must not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\bshan['’]t\b","shall not",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            text=Regex.Replace(text,@"\blet['’]s\b","let us",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
            return text;
        }

        /// <summary>
        /// Sends one request to the helper and waits for its done file. If the helper is missing or
        /// exits before it is ready, this ends without an error file, and RenderSpeech reports that
        /// no audio was produced.
        /// </summary>
        private IEnumerator GenerateKokoroSpeech(string textPath, string wavePath, string metadataPath,
            string errorPath, string donePath, string voiceName)
        {
            StartKokoroServer();
            // Waits a frame at a time until the helper's ready file appears, with a status message
            // while it warms up.
            while (kokoroProcess != null && !kokoroProcess.HasExited && !File.Exists(kokoroReadyPath))
            {
                status="Natural voice is warming up locally…";
                yield return null;
            }
            if (kokoroProcess == null || kokoroProcess.HasExited || !File.Exists(kokoroReadyPath)) yield break;
            status="Natural voice is generating speech on the CPU…";
            string[] fields={textPath,wavePath,metadataPath,errorPath,donePath,voiceName,
                voiceSpeed.ToString("R",CultureInfo.InvariantCulture),Mathf.RoundToInt(voiceVolume).ToString(CultureInfo.InvariantCulture)};
            try
            {
                // Each of the eight fields is Base64 encoded and the fields are joined by tabs on
                // one line, so tabs or newlines in paths or text cannot break the line-based
                // request.
                kokoroProcess.StandardInput.WriteLine(string.Join("\t",Array.ConvertAll(fields,EncodeField)));
                kokoroProcess.StandardInput.Flush();
            }
            catch (Exception error)
            {
                File.WriteAllText(errorPath,error.ToString());
                yield break;
            }
            while (!File.Exists(donePath) && kokoroProcess!=null && !kokoroProcess.HasExited) yield return null;
            // When the helper exits before the done file appears, an error file is written so
            // RenderSpeech can report why.
            if (!File.Exists(donePath)) File.WriteAllText(errorPath,"The natural voice process stopped before producing speech.");
        }

        /// <summary>
        /// Runs the synthesis script from StreamingAssets once for this block and polls each frame
        /// until it exits; the script writes the WAV, viseme and error files itself.
        /// </summary>
        private IEnumerator GenerateWindowsSpeech(string textPath, string wavePath, string visemePath,
            string errorPath, string voiceName, float pitch)
        {
            string script = Path.Combine(Application.streamingAssetsPath, "WindowsTtsSynthesize.ps1");
            status="Windows is generating speech…";
            // Numbers use the invariant culture and round-trip format, so a decimal point is
            // passed whatever the system locale.
            string arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(script) +
                " -TextPath " + Quote(textPath) + " -WavePath " + Quote(wavePath) +
                " -VisemePath " + Quote(visemePath) + " -ErrorPath " + Quote(errorPath) +
                " -VoiceName " + Quote(voiceName) + " -Volume " + Mathf.RoundToInt(voiceVolume).ToString(CultureInfo.InvariantCulture) +
                " -Speed " + voiceSpeed.ToString("R",CultureInfo.InvariantCulture) +
                " -Pitch " + pitch.ToString("R",CultureInfo.InvariantCulture) +
                " -PitchRange " + voicePitchRange.ToString("R",CultureInfo.InvariantCulture);
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try { windowsTtsProcess = Process.Start(startInfo); }
            catch (Exception exception)
            {
                File.WriteAllText(errorPath, exception.ToString());
                yield break;
            }
            while (windowsTtsProcess != null && !windowsTtsProcess.HasExited) yield return null;
            // The process handle is released, and the field is cleared so StopSpeech finds nothing
            // to kill.
            windowsTtsProcess?.Dispose();
            windowsTtsProcess = null;
        }

        /// <summary>
        /// Does nothing while the helper is alive and starts a new one after it exits. Both the
        /// executable and the model must exist; otherwise no helper starts, and natural voices
        /// produce no audio.
        /// </summary>
        private void StartKokoroServer()
        {
            if (kokoroProcess != null && !kokoroProcess.HasExited) return;
            StopKokoroServer();
            string folder=Path.Combine(Application.streamingAssetsPath,"KokoroTts");
            string executable=Path.Combine(folder,"TestGirl.KokoroTts.exe");
            string model=Path.Combine(folder,"kokoro-v1.0.onnx");
            if(!File.Exists(executable)||!File.Exists(model)) return;
            // The process id in the file name keeps two running instances from sharing a ready
            // file.
            kokoroReadyPath=Path.Combine(Application.temporaryCachePath,"test-girl-kokoro-"+Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)+".ready");
            // Stale files are deleted first, so a ready file left by an earlier run is not
            // mistaken for this helper being ready.
            TryDelete(kokoroReadyPath); TryDelete(kokoroReadyPath+".error.txt");
            var startInfo=new ProcessStartInfo{FileName=executable,Arguments="--server --model "+Quote(model)+" --ready "+Quote(kokoroReadyPath),WorkingDirectory=folder,UseShellExecute=false,RedirectStandardInput=true,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
            try{kokoroProcess=Process.Start(startInfo);}
            catch(Exception error){kokoroProcess=null;Debug.LogWarning("Could not start Kokoro CPU helper: "+error.Message);}
        }

        /// <summary>
        /// Closing stdin first lets the helper exit on end of input; if it hasn't exited after 1.5
        /// s it is killed, and the ready files are removed.
        /// </summary>
        private void StopKokoroServer()
        {
            if(kokoroProcess!=null&&!kokoroProcess.HasExited)
            {
                try{kokoroProcess.StandardInput.Close();}catch{}
                try{if(!kokoroProcess.WaitForExit(1500))kokoroProcess.Kill();}catch{}
            }
            kokoroProcess?.Dispose(); kokoroProcess=null;
            if(!string.IsNullOrEmpty(kokoroReadyPath)){TryDelete(kokoroReadyPath);TryDelete(kokoroReadyPath+".error.txt");}
        }

        private static string EncodeField(string value)=>Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        private static void TryDelete(string path){try{if(File.Exists(path))File.Delete(path);}catch{}}

        /// <summary>
        /// Sets the mouth from the viseme at the current clip time. That viseme's weights fade to
        /// zero over the last 55 ms or less before the next key: with a key at 1.00 s and the next
        /// at 1.20 s, 1.17 s gives (1.17 − 1.20)/(1.145 − 1.20) ≈ 0.55. When nothing plays the
        /// targets are zero, so the mouth eases shut.
        /// </summary>
        private void UpdateLipSync()
        {
            Array.Clear(targetWeights, 0, targetWeights.Length);
            if (speechSource != null && speechSource.isPlaying && visemes.Count > 0)
            {
                float now = speechSource.time;
                int current = 0;
                // A linear scan that relies on keys being sorted by time; a time before the second
                // key stays on key 0.
                for (int i = 1; i < visemes.Count && visemes[i].Time <= now; i++) current = i;
                var key = visemes[current];
                MapViseme(key.Id, targetWeights);
                float duration = Mathf.Max(0.04f, key.Duration);
                float nextTime = current + 1 < visemes.Count ? visemes[current + 1].Time : key.Time + duration;
                float closure = Mathf.InverseLerp(nextTime, nextTime - Mathf.Min(0.055f, duration), now);
                for (int i = 0; i < targetWeights.Length; i++) targetWeights[i] *= closure;
            }

            // At 60 fps each weight moves 15 × 1/60 = 0.25 of the way to its target per frame.
            float blend = 15f * Time.unscaledDeltaTime;
            for (int i = 0; i < currentWeights.Length; i++)
                currentWeights[i] = Mathf.Lerp(currentWeights[i], targetWeights[i], blend);
            mouthA.Set(currentWeights[0] * maximumMouthWeight);
            mouthE.Set(currentWeights[1] * maximumMouthWeight);
            mouthI.Set(currentWeights[2] * maximumMouthWeight);
            mouthO.Set(currentWeights[3] * maximumMouthWeight);
            mouthU.Set(currentWeights[4] * maximumMouthWeight);
        }

        /// <summary>
        /// Moves lip sync to the speaking tile's character; a tile without a character keeps the
        /// previous bindings.
        /// </summary>
        private void BindLipSyncToTile(EntourageTile tile)
        {
            if (tile?.Character == null) return;
            lipSyncRoot = tile.Character;
            mouthA = FindBlendShape("Fcl_MTH_A");
            mouthE = FindBlendShape("Fcl_MTH_E");
            mouthI = FindBlendShape("Fcl_MTH_I");
            mouthO = FindBlendShape("Fcl_MTH_O");
            mouthU = FindBlendShape("Fcl_MTH_U");
        }

        /// <summary>
        /// pixelRect puts its origin at the bottom left, so each bar's y is flipped against the
        /// screen height into GUI space before the four 4 px bars are drawn.
        /// </summary>
        private void DrawActiveSpeakerHighlight()
        {
            if (activeSpeakerTile?.Camera == null || speakerHighlightTexture == null) return;
            Rect viewport=activeSpeakerTile.Camera.pixelRect;
            Rect top=new Rect(viewport.x,Screen.height-viewport.yMax,viewport.width,4f);
            Rect bottom=new Rect(viewport.x,Screen.height-viewport.yMin-4f,viewport.width,4f);
            Rect left=new Rect(viewport.x,Screen.height-viewport.yMax,4f,viewport.height);
            Rect right=new Rect(viewport.xMax-4f,Screen.height-viewport.yMax,4f,viewport.height);
            GUI.DrawTexture(top,speakerHighlightTexture);
            GUI.DrawTexture(bottom,speakerHighlightTexture);
            GUI.DrawTexture(left,speakerHighlightTexture);
            GUI.DrawTexture(right,speakerHighlightTexture);
        }

        /// <summary>
        /// Maps a viseme id to weights at indices A, E, I, O, U; ids with no case, including 0 and
        /// 21, leave every weight at zero so the mouth closes.
        /// </summary>
        private static void MapViseme(int viseme, float[] weights)
        {
            switch (viseme)
            {
                case 1: weights[0] = 0.92f; weights[1] = 0.18f; break;
                case 2: weights[0] = 1f; break;
                case 3: weights[3] = 0.88f; weights[0] = 0.22f; break;
                case 4: weights[1] = 0.9f; break;
                case 5: weights[1] = 0.42f; weights[0] = 0.34f; break;
                case 6: weights[2] = 0.92f; weights[1] = 0.28f; break;
                case 7: weights[4] = 0.9f; break;
                case 8: weights[3] = 0.82f; weights[4] = 0.38f; break;
                case 9: weights[0] = 0.7f; weights[4] = 0.48f; break;
                case 10: weights[3] = 0.5f; weights[2] = 0.5f; break;
                case 11: weights[0] = 0.56f; weights[2] = 0.5f; break;
                case 12: weights[0] = 0.2f; break;
                case 13: weights[0] = 0.3f; weights[3] = 0.2f; break;
                case 14: weights[1] = 0.28f; break;
                case 15: weights[1] = 0.14f; weights[2] = 0.12f; break;
                case 16: weights[4] = 0.28f; weights[2] = 0.1f; break;
                case 17: weights[1] = 0.16f; break;
                case 18: weights[1] = 0.12f; break;
                case 19: weights[0] = 0.14f; break;
                case 20: weights[0] = 0.18f; break;
                case 21: break;
            }
        }

        /// <summary>
        /// Reads tab-separated rows: VOICE rows name the voice, WORD rows give a time and word, and
        /// other rows give time, id and duration, e.g. "0.25 2 0.08" is id 2 at 0.25 s lasting 0.08
        /// s. Rows that don't parse are ignored, and numbers use the invariant culture.
        /// </summary>
        private void LoadVisemes(string path, out string voiceName)
        {
            visemes.Clear(); words.Clear(); voiceName = string.Empty;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('\t');
                if (parts.Length >= 2 && parts[0] == "VOICE") voiceName = parts[1];
                else if (parts.Length >= 3 && parts[0] == "WORD" && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float wordTime)) words.Add(new WordKey(wordTime, parts[2]));
                else if (parts.Length >= 3 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float time) &&
                    int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float duration))
                {
                    visemes.Add(new VisemeKey(time, id, duration));
                }
            }
        }

        /// <summary>
        /// Estimates keys when the file had none: each word's span is shared evenly among its
        /// characters. With no words, text "Hi." and a 1 s clip, one word runs from 0.05 to 0.94 s,
        /// so each character gets 0.297 s and keys fall at 0.05, 0.347 and 0.643 s.
        /// </summary>
        private void BuildFallbackVisemes(string fullText, float clipLength)
        {
            visemes.Clear();
            visemes.Add(new VisemeKey(0f, 0, 0.04f));
            if (words.Count == 0) words.Add(new WordKey(0.05f, fullText));
            for (int i = 0; i < words.Count; i++)
            {
                var word = words[i];
                float start = Mathf.Clamp(word.Time, 0f, clipLength);
                float end = i + 1 < words.Count ? Mathf.Clamp(words[i + 1].Time, start + 0.03f, clipLength) : Mathf.Max(start + 0.08f, clipLength - 0.06f);
                string text = string.IsNullOrWhiteSpace(word.Text) ? " " : word.Text;
                float phoneme = Mathf.Max(0.035f, (end - start) / Mathf.Max(1, text.Length));
                for (int c = 0; c < text.Length; c++)
                    visemes.Add(new VisemeKey(start + c * phoneme, CharacterToViseme(text[c]), phoneme));
            }
            // Sorted because WORD rows may be out of order, and UpdateLipSync scans assuming
            // ascending times.
            visemes.Sort((left, right) => left.Time.CompareTo(right.Time));
        }

        /// <summary>
        /// Gives letters a rough viseme id, ignoring case; anything not listed, including spaces
        /// and punctuation, maps to 0, a closed mouth.
        /// </summary>
        private static int CharacterToViseme(char character)
        {
            switch (char.ToLowerInvariant(character))
            {
                case 'a': return 2;
                case 'e': return 4;
                case 'i': case 'y': return 6;
                case 'o': return 8;
                case 'u': case 'w': return 7;
                case 'b': case 'm': case 'p': return 21;
                case 'f': case 'v': return 18;
                case 'd': case 'n': case 't': return 19;
                case 'g': case 'k': case 'q': return 20;
                case 's': case 'x': case 'z': return 15;
                case 'c': case 'j': return 16;
                case 'l': return 14;
                case 'r': return 13;
                case 'h': return 12;
                default: return 0;
            }
        }

        /// <summary>
        /// Returns the first blend shape with this name, ignoring case, on any skinned mesh under
        /// the lip sync root; with no match the default binding has no renderer and reports
        /// invalid.
        /// </summary>
        private BlendShapeBinding FindBlendShape(string name)
        {
            foreach (var renderer in (lipSyncRoot ?? gameObject).GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = renderer.sharedMesh;
                if (mesh == null) continue;
                for (int index = 0; index < mesh.blendShapeCount; index++)
                    if (string.Equals(mesh.GetBlendShapeName(index), name, StringComparison.OrdinalIgnoreCase))
                        return new BlendShapeBinding(renderer, index);
            }
            return default;
        }

        /// <summary>
        /// Ends all speech at once: both coroutines are stopped before the state they use is
        /// cleared, the script process is killed, and the helper is restarted only if it was
        /// mid-request. Then every block's files are deleted and the queues emptied.
        /// </summary>
        private void StopSpeech()
        {
            bool wasSynthesizingWithKokoro=synthesisRoutine!=null&&synthesisUsingKokoro;
            if (synthesisRoutine != null)
            {
                StopCoroutine(synthesisRoutine);
                synthesisRoutine = null;
            }
            if (playbackRoutine != null)
            {
                StopCoroutine(playbackRoutine);
                playbackRoutine = null;
            }

            if (windowsTtsProcess != null && !windowsTtsProcess.HasExited)
            {
                try { windowsTtsProcess.Kill(); } catch { }
            }
            windowsTtsProcess?.Dispose();
            windowsTtsProcess = null;
            if(wasSynthesizingWithKokoro) StopKokoroServer();
            synthesisUsingKokoro=false;
            isSpeechPaused = false;
            // Blocks still in this queue have not been rendered and own no files, so clearing is
            // enough.
            speechQueue.Clear();
            CleanupSpeechBlock(activeRenderBlock);
            activeRenderBlock = null;
            CleanupSpeechBlock(activePlaybackBlock);
            activePlaybackBlock = null;
            activeSpeakerTile = null;
            while (readySpeechQueue.Count > 0) CleanupSpeechBlock(readySpeechQueue.Dequeue());
            codexReplyQueue.Clear();
            speechSource?.Stop();
            if (speechSource != null) speechSource.clip = null;
            visemes.Clear();
            words.Clear();
            status = "Stopped.";
        }

        /// <summary>
        /// Deletes every file that may exist for the block's stem, and clears the stem so a second
        /// call returns at once.
        /// </summary>
        private static void CleanupSpeechBlock(SpeechBlock block)
        {
            if (block == null || string.IsNullOrEmpty(block.Stem)) return;
            foreach (string extension in new[] { ".txt", ".wav", ".visemes.tsv", ".error.txt", ".done" })
            {
                try { string path = block.Stem + extension; if (File.Exists(path)) File.Delete(path); }
                catch { }
            }
            block.Stem = null;
        }

        /// <summary>
        /// Immutable voice entry; a default instance has a null display name, which EnqueueSpeech
        /// uses to detect a failed lookup.
        /// </summary>
        private readonly struct VoiceOption
        {
            public VoiceOption(string displayName, string engineName, bool isKokoro)
            {
                DisplayName = displayName;
                EngineName = engineName;
                IsKokoro = isKokoro;
            }
            public string DisplayName { get; }
            public string EngineName { get; }
            public bool IsKokoro { get; }
        }
        /// <summary>
        /// Shared by all blocks of one reply. TotalBlocks counts blocks not yet dropped,
        /// ReadyBlocks counts rendered blocks not yet played, and SkipRequested drops every block
        /// of the reply wherever it is.
        /// </summary>
        private sealed class SpeechResponse
        {
            public int TotalBlocks;
            public int ReadyBlocks;
            public bool PlaybackStarted;
            public bool SkipRequested;
        }
        /// <summary>
        /// One sentence with the voice and pitch captured when it was enqueued; Stem is set by
        /// RenderSpeech and cleared again when its files are deleted or rendering fails.
        /// </summary>
        private sealed class SpeechBlock
        {
            public SpeechBlock(string text, VoiceOption voice, float pitch, EntourageTile tile, SpeechResponse response)
            {
                Text = text; Voice = voice; Pitch = pitch; Tile = tile; Response = response;
            }
            public string Text { get; }
            public VoiceOption Voice { get; }
            public float Pitch { get; }
            public EntourageTile Tile { get; }
            public SpeechResponse Response { get; }
            public string Stem { get; set; }
            public bool SkipRequested { get; set; }
        }
        /// <summary>
        /// Name is the label, while ModelName is the prefab name used for lookups; CanvasRect is in
        /// canvas fractions from the bottom left, matching viewport coordinates.
        /// </summary>
        private sealed class EntourageTile
        {
            public EntourageTile(string name, string voiceName, string conversationId)
            {
                Name=name; ModelName=name; VoiceName=voiceName; ConversationId=conversationId;
            }
            public string Name;
            public string ModelName;
            public string VoiceName;
            public string ConversationId;
            public float VoicePitch = 1f;
            public string TextFilePath = string.Empty;
            public bool UseTextFile;
            public bool InputSourceConfigured;
            public string ObservedTextFilePath;
            public long TextFileOffset;
            public bool TextFileInitialized;
            public GameObject Character;
            public Camera Camera;
            public int Layer;
            public bool UsesHostCharacter;
            public bool OwnsPrimaryCamera;
            public bool Expanded;
            public Rect StageRect=new Rect(0,0,1,1);
            public Vector2 CameraPan;
            public bool Visible=true;
            public bool PoppedOut=true;
            public Rect CanvasRect=new Rect(0.42f,0.12f,0.42f,0.7f);
            public Color LabelColor=new Color(0.35f,0.91f,1f,1f);
            public FontStyle LabelFont=FontStyle.Bold;
            public Vector3 BaseCameraPosition;
            public Quaternion BaseCameraRotation;
            public float BaseCameraFieldOfView;
            public float CameraZoom=1f;
        }
        /// <summary>
        /// Which part of a canvas rect a drag changes; None means the pointer is outside the rect
        /// and its edge bands.
        /// </summary>
        private enum CanvasDragMode
        {
            None,
            Move,
            Left,
            Right,
            Top,
            Bottom,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }
        /// <summary>
        /// Time and duration are seconds from the start of the clip.
        /// </summary>
        private readonly struct VisemeKey
        {
            public VisemeKey(float time, int id, float duration) { Time = time; Id = id; Duration = duration; }
            public float Time { get; } public int Id { get; } public float Duration { get; }
        }
        private readonly struct WordKey
        {
            public WordKey(float time, string text) { Time = time; Text = text; }
            public float Time { get; } public string Text { get; }
        }

        /// <summary>
        /// A default binding has a null renderer and is invalid, so Set on it does nothing; weights
        /// are clamped to 0..100 before being applied.
        /// </summary>
        private readonly struct BlendShapeBinding
        {
            public BlendShapeBinding(SkinnedMeshRenderer renderer, int index)
            {
                Renderer = renderer;
                Index = index;
            }

            private SkinnedMeshRenderer Renderer { get; }
            private int Index { get; }

            public bool IsValid => Renderer != null && Index >= 0;

            public void Set(float weight)
            {
                if (IsValid)
                {
                    Renderer.SetBlendShapeWeight(Index, Mathf.Clamp(weight, 0f, 100f));
                }
            }
        }
        /// <summary>
        /// Built once, on the first OnGUI call, because GUI.skin is only available during OnGUI;
        /// the null check on panelStyle skips it afterwards.
        /// </summary>
        private void EnsureGuiStyles()
        {
            if (panelStyle != null) return;
            panelTexture = CreateSolidTexture(new Color(0.035f,0.040f,0.055f,0.98f));
            dropdownTexture = CreateSolidTexture(new Color(0.025f,0.028f,0.040f,1f));
            panelStyle=new GUIStyle(GUI.skin.box){padding=new RectOffset(10,10,8,8)}; panelStyle.normal.background=panelTexture;
            dropdownStyle=new GUIStyle(panelStyle); dropdownStyle.normal.background=dropdownTexture;

            textStyle=new GUIStyle(GUI.skin.textArea){fontSize=13,wordWrap=true,padding=new RectOffset(7,7,5,5)};
            statusStyle=new GUIStyle(GUI.skin.label){fontSize=11,alignment=TextAnchor.MiddleLeft,wordWrap=true};
            statusStyle.normal.textColor=new Color(0.92f,0.94f,1f,1f);
            titleStyle=new GUIStyle(statusStyle){fontSize=13,fontStyle=FontStyle.Bold};
            tileStyle=new GUIStyle(panelStyle){padding=new RectOffset(5,5,5,5),border=new RectOffset(1,1,1,1)};
            tileStyle.normal.background=CreateSolidTexture(new Color(0.050f,0.080f,0.130f,0.94f));
            tileHeaderStyle=new GUIStyle(secondaryButtonStyle??GUI.skin.button){alignment=TextAnchor.MiddleLeft,fontStyle=FontStyle.Bold};

            accentButtonStyle=new GUIStyle(GUI.skin.button); accentButtonStyle.fontSize=11; accentButtonStyle.fontStyle=FontStyle.Bold;
            accentButtonStyle.normal.textColor=new Color(0.96f,0.98f,1f,1f); accentButtonStyle.hover.textColor=Color.white;
            accentButtonStyle.normal.background=CreateSolidTexture(new Color(0.22f,0.08f,0.26f,0.94f));
            accentButtonStyle.hover.background=CreateSolidTexture(new Color(0.38f,0.11f,0.40f,1f));
            secondaryButtonStyle=new GUIStyle(GUI.skin.button); secondaryButtonStyle.fontSize=11; secondaryButtonStyle.normal.textColor=new Color(0.90f,0.97f,1f,1f); secondaryButtonStyle.hover.textColor=Color.white;
            secondaryButtonStyle.normal.background=CreateSolidTexture(new Color(0.06f,0.17f,0.24f,0.94f));
            secondaryButtonStyle.hover.background=CreateSolidTexture(new Color(0.08f,0.30f,0.38f,1f));
            addButtonStyle=new GUIStyle(secondaryButtonStyle){fontSize=16,fontStyle=FontStyle.Bold};
            addButtonStyle.normal.textColor=new Color(0.82f,1f,0.90f,1f);
            addButtonStyle.normal.background=CreateSolidTexture(new Color(0.08f,0.34f,0.20f,0.96f));
            addButtonStyle.hover.background=CreateSolidTexture(new Color(0.10f,0.50f,0.28f,1f));
            deleteButtonStyle=new GUIStyle(secondaryButtonStyle){fontSize=14,fontStyle=FontStyle.Bold};
            deleteButtonStyle.normal.textColor=new Color(1f,0.68f,0.74f,1f);
            deleteButtonStyle.normal.background=CreateSolidTexture(new Color(0.34f,0.07f,0.12f,0.96f));
            deleteButtonStyle.hover.background=CreateSolidTexture(new Color(0.55f,0.08f,0.16f,1f));
            speakerHighlightTexture = CreateSolidTexture(new Color(0.35f,0.91f,1f,0.94f));

            moveCursor=CreateCanvasCursor(CanvasDragMode.Move);
            horizontalResizeCursor=CreateCanvasCursor(CanvasDragMode.Left);
            verticalResizeCursor=CreateCanvasCursor(CanvasDragMode.Top);
            diagonalDownResizeCursor=CreateCanvasCursor(CanvasDragMode.TopLeft);
            diagonalUpResizeCursor=CreateCanvasCursor(CanvasDragMode.TopRight);
        }

        /// <summary>
        /// Draws a 32×32 cursor pixel by pixel: Left gives a horizontal bar with arrowheads, Top a
        /// vertical one, Move both, and TopLeft and TopRight two-pixel-wide diagonals; pixels
        /// outside the texture are ignored.
        /// </summary>
        private static Texture2D CreateCanvasCursor(CanvasDragMode mode)
        {
            var texture=new Texture2D(32,32,TextureFormat.RGBA32,false);
            texture.filterMode=FilterMode.Point;
            var pixels=new Color[32*32]; var color=new Color(0.35f,0.91f,1f,1f);
            void Pixel(int x,int y){if(x>=0&&x<32&&y>=0&&y<32)pixels[y*32+x]=color;}
            for(int i=-10;i<=10;i++)
            {
                if(mode==CanvasDragMode.Left||mode==CanvasDragMode.Move){Pixel(16+i,16);Pixel(16+i,17);}
                if(mode==CanvasDragMode.Top||mode==CanvasDragMode.Move){Pixel(16,16+i);Pixel(17,16+i);}
                if(mode==CanvasDragMode.TopLeft){Pixel(16+i,16+i);Pixel(17+i,16+i);}
                if(mode==CanvasDragMode.TopRight){Pixel(16+i,16-i);Pixel(17+i,16-i);}
            }
            for(int i=0;i<5;i++)
            {
                if(mode==CanvasDragMode.Left||mode==CanvasDragMode.Move){Pixel(6+i,12+i);Pixel(26-i,12+i);Pixel(6+i,20-i);Pixel(26-i,20-i);}
                if(mode==CanvasDragMode.Top||mode==CanvasDragMode.Move){Pixel(12+i,6+i);Pixel(20-i,6+i);Pixel(12+i,26-i);Pixel(20-i,26-i);}
            }
            texture.SetPixels(pixels); texture.Apply(false,false); return texture;
        }
        /// <summary>
        /// A 1×1 texture that GUI styles stretch to fill their backgrounds.
        /// </summary>
        private static Texture2D CreateSolidTexture(Color color) { var t=new Texture2D(1,1,TextureFormat.RGBA32,false); t.SetPixel(0,0,color); t.Apply(); return t; }
        /// <summary>
        /// Wraps a value in double quotes and backslash-escapes inner quotes so a path with spaces
        /// is passed as one argument.
        /// </summary>
        private static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }
        /// <summary>
        /// Only the first line of an error goes into the one-line status label.
        /// </summary>
        private static string FirstLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Unknown error.";
            int newline = value.IndexOfAny(new[] { '\r', '\n' });
            return newline < 0 ? value : value.Substring(0, newline);
        }

        /// <summary>
        /// Saves the layout, stops speech and the helper, and zeroes the mouth, so the character is
        /// not left holding a vowel shape.
        /// </summary>
        private void OnDisable()
        {
            SaveLayout();
            StopSpeech();
            StopKokoroServer();
            mouthA.Set(0f);
            mouthE.Set(0f);
            mouthI.Set(0f);
            mouthO.Set(0f);
            mouthU.Set(0f);
        }

        /// <summary>
        /// Quitting saves and shuts down the same way, so the layout and helper are handled even if
        /// OnDisable does not run first.
        /// </summary>
        private void OnApplicationQuit()
        {
            SaveLayout();
            StopSpeech();
            StopKokoroServer();
        }

        /// <summary>
        /// Releases the panel and dropdown textures created in EnsureGuiStyles.
        /// </summary>
        private void OnDestroy()
        {
            if (panelTexture != null) Destroy(panelTexture);
            if (dropdownTexture != null) Destroy(dropdownTexture);
        }
    }
}
