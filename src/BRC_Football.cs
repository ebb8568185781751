/*
 * Turns a scene's "Football" object into a networked physics ball with goal scoring, world-space
 * score, goal and countdown labels, and a screen debug overlay. Awake binds config and subscribes
 * to scene loads and bridge events. Each scene load runs Cleanup, then SceneDetectRoutine looks
 * for the ball and hands off to Init, which sets up the Rigidbody, sync component, goals and UIs.
 * Only the host counts goals, resets the ball, keeps it inside the field in Update and broadcasts
 * score, goal, game-over and countdown messages. Clients mirror those in OnACNEvent and send
 * requests for resets. Join and leave messages can swap the ball's sync component between host and
 * client roles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Reptile;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

[BepInPlugin("com.example.brcfootball", "BRC Football", "3.4.1")]
public class BRC_Football : BaseUnityPlugin
{
    /// <summary>
    /// Holds the widgets of one goal's floating label. flashRoutine is kept so that a new flash can
    /// stop the running one before it starts.
    /// </summary>
    private class GoalUI
    {
        public GameObject root;
        public Image bg;
        public TextMeshProUGUI text;
        public GoalTriggerWatcher watcher;
        public Coroutine flashRoutine;
    }

    /// <summary>
    /// Set only by SceneDetectRoutine, and only when the mod is enabled and a ball was found.
    /// Update and LateUpdate do nothing while it is false, and Cleanup announces leaving only if it
    /// was true.
    /// </summary>
    private bool isActiveScene = false;
    private const string LOG = "[BRC-Football]";

    /// <summary>
    /// Static, so these can be reached without a reference to the plugin. Init fills ball and
    /// ballRb, and Cleanup nulls them.
    /// </summary>
    public static BRC_Football Instance;
    public static GameObject ball;
    public static Rigidbody ballRb;

    /// <summary>
    /// Found or created in Init. ResetBall and GoalSequence move the ball to it.
    /// </summary>
    public Transform respawn;
    /// <summary>
    /// True while a reset or countdown runs and after a game over. TryResetBall ignores input while
    /// it is set, unless the game is over, and Update won't start a fall reset while it is set.
    /// </summary>
    public bool resetting;

    // State
    private int redScore = 0;
    /// <summary>
    /// The host increments these in OnGoal. Clients overwrite them from BRCScore, BRCGoal and
    /// BRCGameOver payloads.
    /// </summary>
    private int blueScore = 0;
    /// <summary>
    /// Once set, OnGoal stops counting and the reset key starts a new game instead of resetting the
    /// ball.
    /// </summary>
    private bool gameOver = false;
    private GoalTeam winningTeam;

    // Goal UI
    public float uiScale = 0.01f;
    /// <summary>
    /// The pixel size of each goal canvas. With uiScale 0.01 it becomes 2 by 0.5 world units.
    /// </summary>
    public Vector2 uiSize = new Vector2(200, 50);
    /// <summary>
    /// The world-space height above each goal trigger at which LateUpdate places its label.
    /// </summary>
    public float uiHeight = 2.5f;
    public Color redColor = Color.red;
    public Color blueColor = Color.blue;
    /// <summary>
    /// The seconds FlashGoal takes to fade a label background back from the team color.
    /// </summary>
    public float flashDuration = 1.5f;

    // Score and countdown UI
    private GameObject scoreUIRoot;
    private TextMeshProUGUI scoreUIText;
    /// <summary>
    /// Found by name in CreateScoreUI; the score canvas is parented under it.
    /// </summary>
    private Transform scoreAnchor;
    private GameObject countdownUIRoot;
    private TextMeshProUGUI countdownText;
    /// <summary>
    /// Found by name in CreateCountdownUI; the countdown canvas is parented under it.
    /// </summary>
    private Transform countdownAnchor;

    // Config
    private ConfigEntry<KeyCode> resetKey;
    private ConfigEntry<bool> enableMod;
    /// <summary>
    /// The goal count a team must reach to win. The default is 5.
    /// </summary>
    private ConfigEntry<int> scoreLimit;

    // Goal UIs
    private Dictionary<GoalTriggerWatcher, GoalUI> goalUIs = new Dictionary<GoalTriggerWatcher, GoalUI>();

    // Host transfer state
    private bool ownershipTransferred = false;
    private Queue<BallState> rewindBuffer = new Queue<BallState>();

    // Debug overlay
    private TMP_Text debugText;
    private float desync;
    /// <summary>
    /// Stamped whenever a ball delta arrives on a client. The debug overlay shows the time since
    /// then as "Ping".
    /// </summary>
    private float lastSyncTime;

    // ===================================================================
    // BepInEx
    // ===================================================================

    void Awake()
    {
        // Binds three entries: the reset key (default B), the enable switch (default on) and the
        // score limit (default 5). It then initializes the net modules and subscribes the bridge
        // and scene handlers that OnDestroy later removes.
        Instance = this;
        resetKey = Config.Bind("Keybinds", "ResetBall", KeyCode.B, "Reset ball / start new game after win");
        enableMod = Config.Bind("General", "EnableFootball", true);
        scoreLimit = Config.Bind("General", "ScoreLimit", 5, "Goals needed to win");

        FootballNet.Init();
        ACNBridge.Init();
        ACNDebugTracer.Init();
        ACNBridge.OnEvent += OnACNEvent;
        ACNBridge.OnBinary += OnACNBinary;
        SceneManager.sceneLoaded += OnSceneLoaded;
        gameObject.AddComponent<FootballDebugUI>();
        Logger.LogInfo(string.Format("{0} Loaded", LOG));
    }

    void OnDestroy()
    {
        // Removes the same three subscriptions that Awake added, then shuts the bridge down and
        // tears down scene state.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        ACNBridge.OnEvent -= OnACNEvent;
        ACNBridge.OnBinary -= OnACNBinary;
        ACNBridge.Shutdown();
        Cleanup();
    }

    /// <summary>
    /// Every load calls Cleanup first. That stops any coroutine left from the previous scene,
    /// including an unfinished detection, and clears its state before detection starts again.
    /// </summary>
    void OnSceneLoaded(Scene s, LoadSceneMode m)
    {
        Logger.LogInfo(string.Format("{0} Scene loaded: {1}", LOG, s.name));
        Cleanup();
        StartCoroutine(SceneDetectRoutine());
    }

    /// <summary>
    /// Waits one second, then looks for the ball every 0.5 seconds. The counter adds a fixed 0.5
    /// per try, so it gives up after 20 tries. If the config switch is off, the scene stays
    /// inactive even when a ball is found.
    /// </summary>
    IEnumerator SceneDetectRoutine()
    {
        // Wait a moment for the scene to fully instantiate objects
        yield return new WaitForSeconds(1f);

        // Poll for the football with a timeout
        float elapsed = 0f;
        while (elapsed < 10f)
        {
            // GameObject.Find returns null when nothing matches, so ?? falls back to the
            // instantiated clone's name.
            ball = GameObject.Find("Football") ?? GameObject.Find("Football(Clone)");
            if (ball != null)
            {
                break;
            }
            elapsed += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }

        isActiveScene = enableMod.Value && ball != null;

        if (!isActiveScene)
        {
            Logger.LogInfo(string.Format("{0} No football found, mod inactive.", LOG));
            yield break;
        }

        StartCoroutine(Init());
    }

    IEnumerator Init()
    {
        Logger.LogInfo(string.Format("{0} Initializing...", LOG));

        // SceneDetectRoutine only starts Init after finding the ball, so this loop normally
        // doesn't run.
        while (ball == null)
        {
            ball = GameObject.Find("Football") ?? GameObject.Find("Football(Clone)");
            yield return null;
        }

        yield return new WaitForSeconds(2f);

        GameObject respawnObj = GameObject.Find("BallRespawn");
        // Without a marker in the scene, one is placed where the ball starts.
        if (respawnObj == null)
        {
            respawnObj = new GameObject("BallRespawn");
            respawnObj.transform.position = ball.transform.position;
        }
        respawn = respawnObj.transform;

        // The body is tuned for a kicked ball. Continuous dynamic detection keeps a fast ball from
        // passing through thin colliders, and interpolation smooths its rendered motion.
        ballRb = ball.GetComponent<Rigidbody>() ?? ball.AddComponent<Rigidbody>();
        ballRb.mass = 0.7f;
        ballRb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        ballRb.interpolation = RigidbodyInterpolation.Interpolate;

        // Uses Unity's bool conversion: a sphere of radius 0.3 is added only when the ball has no
        // collider of any kind.
        if (!ball.GetComponent<Collider>())
        {
            var sphere = ball.AddComponent<SphereCollider>();
            sphere.radius = 0.3f;
        }

        // Drops the ball 2 units above the respawn point. SyncTransforms pushes that teleport into
        // physics before the role settings are applied.
        ball.transform.position = respawn.position + Vector3.up * 2f;
        Physics.SyncTransforms();
        ApplyHostPhysics();

        // The role at this moment decides which sync component is added. Later role changes swap
        // it in BecomeHostRoutine and BecomeClientRoutine.
        if (FootballNet.IsHost) ball.AddComponent<BallSyncHost>();
        else ball.AddComponent<BallSyncClient>();

        CreateGoals();
        CreateScoreUI();
        CreateDebugUI();
        CreateCountdownUI();

        // The true argument includes inactive objects. Checking for an existing BallKillTrigger
        // keeps a second Init from adding duplicates.
        foreach (var tr in FindObjectsOfType<Transform>(true))
            if (tr.name.Contains("KillZone") && tr.GetComponent<BallKillTrigger>() == null)
                tr.gameObject.AddComponent<BallKillTrigger>();

        Logger.LogInfo(string.Format("{0} Init done. Host={1}", LOG, FootballNet.IsHost));
        ACNBridge.AnnouncePresence();

        var playerColliders = new List<Collider>();
        // Without an includeInactive argument this sees active objects only, so players that are
        // inactive now get no collision exception.
        foreach (var go in FindObjectsOfType<GameObject>())
        {
            if (go.CompareTag("Player")) playerColliders.AddRange(go.GetComponentsInChildren<Collider>());
        }
        Logger.LogInfo(string.Format("{0} Found {1} player collider(s).", LOG, playerColliders.Count));

        // Each collider whose name starts with "footballedges" (ignoring case) stops colliding
        // with every player collider gathered above. Players pass through those edges, while this
        // call leaves the ball's collisions with them unchanged.
        foreach (var col in FindObjectsOfType<Collider>())
        {
            if (!col.name.StartsWith("footballedges", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var playerCol in playerColliders)
                Physics.IgnoreCollision(col, playerCol, true);
            Logger.LogInfo(string.Format("{0} Ignoring collision: {1}", LOG, col.name));
        }
    }

    void Cleanup()
    {
        // Announces leaving before isActiveScene is cleared, since the flag decides whether to
        // announce. StopAllCoroutines also ends goal sequences, countdowns and flashes that are in
        // progress.
        if (isActiveScene) ACNBridge.AnnounceLeaving();
        StopAllCoroutines();
        isActiveScene = false;

        resetting = false;
        gameOver = false;
        ownershipTransferred = false;
        rewindBuffer.Clear();
        redScore = 0;
        blueScore = 0;
        desync = 0f;
        lastSyncTime = 0f;
        // Empties the player list and the temporary host, then recomputes the role from that empty
        // state.
        FootballNet.Players.Clear();
        FootballNet.TemporaryHostId = 0;
        FootballNet.RecalculateHost();
        ballRb = null;
        ball = null;

        foreach (var kvp in goalUIs)
            if (kvp.Value?.root != null) Destroy(kvp.Value.root);
        goalUIs.Clear();

        if (scoreUIRoot != null) Destroy(scoreUIRoot);
        scoreUIRoot = null;

        // The debug text sits two levels under its overlay root (root, then BG, then Text), so
        // destroying the grandparent removes the whole overlay.
        if (debugText != null && debugText.transform?.parent?.parent?.gameObject != null)
            Destroy(debugText.transform.parent.parent.gameObject);
        debugText = null;
    }

    // ===================================================================
    // Physics / role helpers
    // ===================================================================

    void ApplyHostPhysics()
    {
        // Both roles leave the body non-kinematic. Only the host turns gravity on.
        if (ballRb == null) return;
        if (FootballNet.IsHost)
        {
            ballRb.isKinematic = false;
            ballRb.useGravity = true;
        }
        else
        {
            ballRb.isKinematic = false;
            ballRb.useGravity = false;
        }
    }

    /// <summary>
    /// The desync readout is zeroed at once because it only applies to clients.
    /// </summary>
    public void OnBecomeHost()
    {
        Logger.LogInfo(string.Format("{0} Became host.", LOG));
        desync = 0f;
        StartCoroutine(BecomeHostRoutine());
    }

    IEnumerator BecomeHostRoutine()
    {
        // Destroy takes effect at the end of the frame. Waiting one frame makes sure the client
        // component is gone before the host component is added.
        var oldClient = ball?.GetComponent<BallSyncClient>();
        if (oldClient != null) { Destroy(oldClient); yield return null; }

        if (ball != null && ball.GetComponent<BallSyncHost>() == null)
        {
            // The codec is reset only when a fresh host component is about to be added.
            BallNetCodec.Reset();
            ball.AddComponent<BallSyncHost>();
        }

        ApplyHostPhysics();
        ownershipTransferred = false;
        FootballNet.TemporaryHostId = 0;

        // Sends the ball state as it is now, and the score as "red;blue" (for example "2;1"), so
        // the others get the current state straight from the new host.
        if (ballRb != null)
        {
            var s = new BallState { pos = ballRb.position, rot = ballRb.rotation, vel = ballRb.velocity, time = Time.time };
            ACNBridge.BroadcastBinary("BRCBallDelta", BallNetCodec.EncodeDelta(s));
        }

        ACNBridge.Broadcast("BRCScore", string.Format("{0};{1}", redScore, blueScore));
        Logger.LogInfo(string.Format("{0} Host takeover complete. useGravity={1}", LOG, ballRb?.useGravity));
    }

    public void OnBecomeClient()
    {
        Logger.LogInfo(string.Format("{0} Became client.", LOG));
        StartCoroutine(BecomeClientRoutine());
    }

    IEnumerator BecomeClientRoutine()
    {
        // Mirrors BecomeHostRoutine: it removes the host component, waits a frame for the destroy
        // to finish, then adds the client component.
        var oldHost = ball?.GetComponent<BallSyncHost>();
        if (oldHost != null) { Destroy(oldHost); yield return null; }

        if (ball != null && ball.GetComponent<BallSyncClient>() == null)
            ball.AddComponent<BallSyncClient>();

        ApplyHostPhysics();
        Logger.LogInfo(string.Format("{0} Client takeover complete. useGravity={1}", LOG, ballRb?.useGravity));
    }

    // ===================================================================
    // Goals
    // ===================================================================

    void CreateGoals()
    {
        // Scans every transform, inactive ones too, for "GoalTrigger" in its name. It reuses an
        // existing watcher or adds one.
        var allTransforms = FindObjectsOfType<Transform>(true);
        foreach (var tr in allTransforms)
        {
            if (!tr.name.Contains("GoalTrigger")) continue;

            var watcher = tr.GetComponent<GoalTriggerWatcher>() ?? tr.gameObject.AddComponent<GoalTriggerWatcher>();
            // The team comes from the object's name, ignoring case. "red" is checked first, so a
            // name that contains both words gets Red. A name with neither leaves the watcher's
            // team as it was.
            if (tr.name.ToLower().Contains("red")) watcher.team = GoalTeam.Red;
            else if (tr.name.ToLower().Contains("blue")) watcher.team = GoalTeam.Blue;

            watcher.OnGoal += OnGoal;
            goalUIs[watcher] = CreateGoalUI(watcher);
        }
        Logger.LogInfo(string.Format("{0} Found {1} goal triggers.", LOG, goalUIs.Count));
    }

    /// <summary>
    /// Builds an unparented world-space canvas scaled by uiScale, with a half-transparent black
    /// background and the team's score text starting at 0. LateUpdate then keeps it above its
    /// watcher. Any team other than Red gets blue styling.
    /// </summary>
    GoalUI CreateGoalUI(GoalTriggerWatcher w)
    {
        var root = new GameObject("GoalUI_" + w.name);
        root.transform.localScale = Vector3.one * uiScale;

        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = Camera.main;
        var rootRt = root.GetComponent<RectTransform>();
        rootRt.sizeDelta = uiSize;

        var bgObj = new GameObject("BG");
        bgObj.transform.SetParent(root.transform, false);
        var bg = bgObj.AddComponent<Image>();
        bg.color = new Color(0, 0, 0, 0.5f);
        var bgRt = bgObj.GetComponent<RectTransform>();
        bgRt.sizeDelta = uiSize;

        var textObj = new GameObject("Text");
        textObj.transform.SetParent(root.transform, false);
        var text = textObj.AddComponent<TextMeshProUGUI>();
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = 32;
        text.fontStyle = FontStyles.Bold;
        text.color = w.team == GoalTeam.Red ? new Color(1f, 0.3f, 0.3f) : new Color(0.3f, 0.5f, 1f);
        text.text = w.team == GoalTeam.Red ? "RED  0" : "BLUE  0";
        var textRt = textObj.GetComponent<RectTransform>();
        textRt.sizeDelta = uiSize;

        return new GoalUI { root = root, bg = bg, text = text, watcher = w };
    }

    /// <summary>
    /// Each label shows only its own team's score. Any watcher whose team isn't Red shows the blue
    /// score.
    /// </summary>
    void UpdateGoalUIText(int red, int blue)
    {
        foreach (var kvp in goalUIs)
        {
            if (kvp.Key.team == GoalTeam.Red)
                kvp.Value.text.text = string.Format("RED  {0}", red);
            else
                kvp.Value.text.text = string.Format("BLUE  {0}", blue);
        }
    }

    /// <summary>
    /// Runs only on the host, and not after a game over. The point goes to the team of the watcher
    /// that fired. The win check looks only at that team's new count: with a limit of 5, Red going
    /// from 4 to 5 ends the game and broadcasts "Red;5;3". Otherwise a BRCGoal with the same
    /// payload is sent. The team is written by its enum name, which clients read back with
    /// Enum.Parse.
    /// </summary>
    void OnGoal(GoalTeam team)
    {
        if (!FootballNet.IsHost) return;
        if (gameOver) return;

        if (team == GoalTeam.Red) redScore++;
        else blueScore++;

        Logger.LogInfo(string.Format("{0} Goal! {1}. Red={2} Blue={3}", LOG, team, redScore, blueScore));

        bool win = (team == GoalTeam.Red && redScore >= scoreLimit.Value) ||
                   (team == GoalTeam.Blue && blueScore >= scoreLimit.Value);

        if (win)
        {
            gameOver = true;
            winningTeam = team;
            ACNBridge.Broadcast("BRCGameOver", string.Format("{0};{1};{2}", team, redScore, blueScore));
            StartCoroutine(HandleGameOver(team, redScore, blueScore));
        }
        else
        {
            ACNBridge.Broadcast("BRCGoal", string.Format("{0};{1};{2}", team, redScore, blueScore));
            StartCoroutine(GoalSequence(team, redScore, blueScore));
        }
    }

    /// <summary>
    /// Updates the labels, then on the host freezes the ball. The body goes kinematic with
    /// collisions off, and half a second later it is moved onto the respawn point with no height
    /// offset.
    /// </summary>
    IEnumerator GoalSequence(GoalTeam team, int red, int blue)
    {
        UpdateGoalUIText(red, blue);
        UpdateScoreUI(red, blue);
        FlashGoalUI(team);

        if (ballRb != null && FootballNet.IsHost)
        {
            ballRb.isKinematic = true;
            ballRb.detectCollisions = false;

            yield return new WaitForSeconds(0.5f);

            ball.transform.position = respawn.position;
            ballRb.velocity = Vector3.zero;
            ballRb.angularVelocity = Vector3.zero;
        }

        // Blocks until the 3, 2, 1, GO! countdown finishes (1+1+1+0.8 = 3.8 s). Only then does the
        // host give the ball back to gravity and collisions.
        yield return StartCoroutine(Countdown());

        if (ballRb != null && FootballNet.IsHost)
        {
            ballRb.detectCollisions = true;
            ballRb.isKinematic = false;
            ballRb.useGravity = true;
        }

        // Every watcher is unlocked, whichever goal scored, and the reset guard is cleared last.
        foreach (var kvp in goalUIs)
            kvp.Key.Unlock();

        resetting = false;
    }

    /// <summary>
    /// Sets resetting at the start so that key resets and fall resets wait. SetScoreUICountdown
    /// also relays each step when this runs on the host. Afterwards the score text is rewritten and
    /// the countdown canvas is hidden.
    /// </summary>
    IEnumerator Countdown()
    {
        resetting = true;
        string[] steps = { "3", "2", "1", "GO!" };
        foreach (var step in steps)
        {
            SetScoreUICountdown(step);
            yield return new WaitForSeconds(step == "GO!" ? 0.8f : 1f);
        }
        UpdateScoreUI(redScore, blueScore);
        if (countdownUIRoot != null) countdownUIRoot.SetActive(false);
    }

    /// <summary>
    /// Needs a scene object named "Countdown". Without it countdownUIRoot stays null, and
    /// SetScoreUICountdown shows nothing.
    /// </summary>
    void CreateCountdownUI()
    {
        GameObject anchor = GameObject.Find("Countdown");
        if (anchor == null)
        {
            Logger.LogWarning(string.Format("{0} Countdown anchor not found.", LOG));
            return;
        }

        countdownAnchor = anchor.transform;
        countdownUIRoot = new GameObject("CountdownUI");
        countdownUIRoot.transform.SetParent(countdownAnchor, false);
        countdownUIRoot.transform.localScale = Vector3.one * uiScale;
        countdownUIRoot.transform.localPosition = Vector3.zero;

        // A 300 by 120 pixel canvas. At uiScale 0.01 it is 3 by 1.2 world units. It starts hidden.
        Vector2 size = new Vector2(300, 120);
        Canvas canvas = countdownUIRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = Camera.main;

        RectTransform rt = countdownUIRoot.GetComponent<RectTransform>();
        rt.sizeDelta = size;

        GameObject textObj = new GameObject("Text");
        textObj.transform.SetParent(countdownUIRoot.transform, false);
        countdownText = textObj.AddComponent<TextMeshProUGUI>();
        countdownText.alignment = TextAlignmentOptions.Center;
        countdownText.fontSize = 64;
        countdownText.fontStyle = FontStyles.Bold;
        countdownText.color = Color.white;
        RectTransform textRt = textObj.GetComponent<RectTransform>();
        textRt.sizeDelta = size;

        countdownUIRoot.SetActive(false);
    }

    /// <summary>
    /// Freezes the ball where it is, without moving it, and shows the win text. resetting stays
    /// true, so the ball stays kinematic with collisions off until a new game's ResetBall turns
    /// them back on.
    /// </summary>
    IEnumerator HandleGameOver(GoalTeam winner, int red, int blue)
    {
        UpdateGoalUIText(red, blue);
        UpdateScoreUI(red, blue);
        FlashGoalUI(winner);

        if (ballRb != null && FootballNet.IsHost)
        {
            ballRb.isKinematic = true;
            ballRb.detectCollisions = false;
        }

        string winnerName = winner == GoalTeam.Red ? "RED" : "BLUE";
        Color winColor = winner == GoalTeam.Red ? redColor : blueColor;
        SetScoreUIWin(winnerName, winColor);

        Logger.LogInfo(string.Format("{0} Game over! {1} wins.", LOG, winner));
        resetting = true;
        yield return null;
    }

    /// <summary>
    /// Does nothing unless the game is over, so a repeated request after the first one has no
    /// effect.
    /// </summary>
    void StartNewGame()
    {
        if (!gameOver) return;
        gameOver = false;
        redScore = 0; blueScore = 0;
        ACNBridge.Broadcast("BRCNewGame", "1");
        StartCoroutine(NewGameSequence());
    }

    /// <summary>
    /// Clears both scores on every label, restores each label background and unlocks each watcher
    /// before the ball reset.
    /// </summary>
    IEnumerator NewGameSequence()
    {
        UpdateGoalUIText(0, 0);
        UpdateScoreUI(0, 0);
        foreach (var kvp in goalUIs)
        {
            kvp.Value.bg.color = new Color(0, 0, 0, 0.5f);
            kvp.Key.Unlock();
        }
        yield return StartCoroutine(ResetBall());
    }

    // ===================================================================
    // Ball reset
    // ===================================================================

    public void TryResetBall()
    {
        // Called by the reset key and, on the host, by BRCRequestReset. During a reset or
        // countdown it does nothing, but after a game over it always gets through. On a game over
        // the host starts a new game and a client asks for one. Otherwise the host resets the ball
        // and a client sends a request.
        if (resetting && !gameOver) return;
        if (gameOver)
        {
            if (FootballNet.IsHost) StartNewGame();
            else ACNBridge.Broadcast("BRCRequestNewGame", "1");
        }
        else if (FootballNet.IsHost) StartCoroutine(ResetBall());
        else ACNBridge.Broadcast("BRCRequestReset", "1");
    }

    /// <summary>
    /// Runs on the host and, through BRCBallReset or BRCNewGame, on clients too. Every peer makes
    /// the body kinematic. Only the host turns collisions off, moves the ball 1.2 units above the
    /// respawn point and broadcasts the reset. Clients don't broadcast, so the message doesn't
    /// loop.
    /// </summary>
    IEnumerator ResetBall()
    {
        resetting = true;
        ownershipTransferred = false;
        FootballNet.TemporaryHostId = 0;
        FootballNet.RecalculateHost();

        // C# doesn't allow yield return inside a try block that has a catch clause. That is why
        // the work before the yields and the work after them are in separate try blocks.
        try
        {
            if (ballRb != null)
            {
                ballRb.isKinematic = true;
                if (FootballNet.IsHost) ballRb.detectCollisions = false;
            }

            if (FootballNet.IsHost && ball != null && respawn != null)
            {
                ball.transform.position = respawn.position + Vector3.up * 1.2f;
                if (ballRb != null) { ballRb.velocity = Vector3.zero; ballRb.angularVelocity = Vector3.zero; }
                ACNBridge.Broadcast("BRCBallReset", "1");
            }
        }
        catch (Exception e) { Logger.LogError(string.Format("{0} ResetBall error before yield: {1}", LOG, e)); resetting = false; yield break; }

        // The frame wait and SyncTransforms make physics see the teleport before the 0.25 s
        // settle. After that the host turns collisions back on, and ApplyHostPhysics turns
        // isKinematic off on both roles.
        yield return null;
        Physics.SyncTransforms();
        yield return new WaitForSeconds(0.25f);

        try
        {
            if (ballRb != null && FootballNet.IsHost) ballRb.detectCollisions = true;
            ApplyHostPhysics();
        }
        catch (Exception e) { Logger.LogError(string.Format("{0} ResetBall error after yield: {1}", LOG, e)); }

        finally
        {
            // The finally block clears the guard and unlocks the watchers even if re-enabling
            // threw an error.
            resetting = false;
            foreach (var kvp in goalUIs)
                kvp.Key.Unlock();
        }
    }

    // ===================================================================
    // Goal UI flash
    // ===================================================================

    void FlashGoalUI(GoalTeam team)
    {
        // Only labels of the given team flash. A flash already running on a label is stopped
        // first, so two fades don't fight over its background color.
        foreach (var kvp in goalUIs)
        {
            if (kvp.Key.team == team)
            {
                if (kvp.Value.flashRoutine != null) StopCoroutine(kvp.Value.flashRoutine);
                kvp.Value.flashRoutine = StartCoroutine(FlashGoal(kvp.Value, team));
            }
        }
    }

    /// <summary>
    /// Fades from the team color at alpha 0.85 to the base black at alpha 0.5. With a duration of
    /// 1.5 s, it is halfway at t = 0.75. Because t overshoots on the last frame, the base color is
    /// set exactly at the end.
    /// </summary>
    IEnumerator FlashGoal(GoalUI ui, GoalTeam team)
    {
        Color flashColor = team == GoalTeam.Red ? redColor : blueColor;
        flashColor.a = 0.85f;
        Color original = new Color(0, 0, 0, 0.5f);

        float t = 0;
        while (t < flashDuration)
        {
            t += Time.deltaTime;
            ui.bg.color = Color.Lerp(flashColor, original, t / flashDuration);
            yield return null;
        }
        ui.bg.color = original;
    }

    // ===================================================================
    // ACN messages
    // ===================================================================

    void OnACNBinary(string name, byte[] data, ushort sender)
    {
        if (name == "BRCBallDelta" && !FootballNet.IsHost)
        {
            lastSyncTime = Time.time;
            ball?.GetComponent<BallSyncClient>()?.OnBinary(name, data);
        }
        if (name == "BRCKick" && FootballNet.IsHost)
        {
            // A kick is three floats (x, y, z) at byte offsets 0, 4 and 8, read in the machine's
            // byte order. Shorter payloads, and any NaN or infinite part, are dropped before they
            // reach physics.
            if (data == null || data.Length < 12) return;
            float fx = BitConverter.ToSingle(data, 0);
            float fy = BitConverter.ToSingle(data, 4);
            float fz = BitConverter.ToSingle(data, 8);
            if (!IsFinite(fx) || !IsFinite(fy) || !IsFinite(fz)) return;
            Vector3 impulse = new Vector3(fx, fy, fz);
            var bsh = ball?.GetComponent<BallSyncHost>();
            // The impulse goes through the host sync component. If that component is missing, it
            // is applied to the body directly.
            if (bsh != null) bsh.ApplyClientKick(impulse);
            else ballRb?.AddForce(impulse, ForceMode.Impulse);
        }
    }

    private static bool IsFinite(float v)
    {
        return !float.IsNaN(v) && !float.IsInfinity(v);
    }

    /// <summary>
    /// Each message name is checked in its own if, so the order matters only for BRCHello and
    /// BRCBye, which return early.
    /// </summary>
    void OnACNEvent(string name, string payload, ushort sender)
    {
        if (name == "BRCHello")
        {
            // A sender that is already known returns before anything is sent, so repeated hellos
            // don't cause repeated announcements or score broadcasts.
            if (FootballNet.Players.Contains(sender)) return;
            FootballNet.Players.Add(sender);
            FootballNet.RecalculateHost();
            Logger.LogInfo(string.Format("{0} Player {1} joined. Players={2} IsHost={3}", LOG, sender, FootballNet.Players.Count, FootballNet.IsHost));
            ACNBridge.AnnouncePresence();
            if (FootballNet.IsHost) ACNBridge.Broadcast("BRCScore", string.Format("{0};{1}", redScore, blueScore));

            // With no ball, the ?. check gives null, which counts as missing, so a role routine
            // still starts. Those routines skip their ball steps when ball is null.
            if (FootballNet.IsHost && ball?.GetComponent<BallSyncHost>() == null) OnBecomeHost();
            else if (!FootballNet.IsHost && ball?.GetComponent<BallSyncClient>() == null) OnBecomeClient();
            return;
        }

        if (name == "BRCBye")
        {
            if (!FootballNet.Players.Contains(sender)) return;
            // Checked before the removal. The leaver counts as the former host if its id was the
            // lowest known, the local id included. With players {3, 7} and local id 5, id 3
            // leaving sets wasHost, and the role swap runs only then.
            ushort oldLowest = GetLowestKnownId();
            bool wasHost = sender == oldLowest;
            FootballNet.Players.Remove(sender);
            FootballNet.RecalculateHost();
            Logger.LogInfo(string.Format("{0} Player {1} left. WasHost={2} NowHost={3}", LOG, sender, wasHost, FootballNet.IsHost));
            if (wasHost && FootballNet.IsHost) OnBecomeHost();
            else if (wasHost && !FootballNet.IsHost) OnBecomeClient();
            return;
        }

        if (name == "BRCScore")
        {
            // Payload "red;blue". No role filter applies here, so any peer that receives it takes
            // the scores.
            string[] sp = payload.Split(';');
            redScore = int.Parse(sp[0]);
            blueScore = int.Parse(sp[1]);
            UpdateGoalUIText(redScore, blueScore);
            UpdateScoreUI(redScore, blueScore);
        }

        if (name == "BRCGoal" && !FootballNet.IsHost)
        {
            // Payload "Team;red;blue". A client copies the scores and flash, then runs its own
            // countdown.
            string[] sp = payload.Split(';');
            GoalTeam team = (GoalTeam)Enum.Parse(typeof(GoalTeam), sp[0]);
            redScore = int.Parse(sp[1]);
            blueScore = int.Parse(sp[2]);
            UpdateGoalUIText(redScore, blueScore);
            UpdateScoreUI(redScore, blueScore);
            FlashGoalUI(team);
            StartCoroutine(ClientCountdown());
        }
        if (name == "BRCGameOver" && !FootballNet.IsHost)
        {
            string[] sp = payload.Split(';');
            GoalTeam team = (GoalTeam)Enum.Parse(typeof(GoalTeam), sp[0]);
            redScore = int.Parse(sp[1]);
            blueScore = int.Parse(sp[2]);
            // Sets gameOver locally, so this client's reset key now sends BRCRequestNewGame. The
            // win text replaces the score text.
            gameOver = true;
            winningTeam = team;
            UpdateGoalUIText(redScore, blueScore);
            FlashGoalUI(team);
            string winnerName = team == GoalTeam.Red ? "RED" : "BLUE";
            Color winColor = team == GoalTeam.Red ? redColor : blueColor;
            SetScoreUIWin(winnerName, winColor);
        }
        if (name == "BRCNewGame" && !FootballNet.IsHost)
        {
            gameOver = false; redScore = 0; blueScore = 0;
            UpdateGoalUIText(0, 0);
            UpdateScoreUI(0, 0);
            foreach (var kvp in goalUIs)
                kvp.Value.bg.color = new Color(0, 0, 0, 0.5f);
            // The client runs the same ResetBall routine. Because it isn't the host, only the
            // kinematic toggle and its restore happen.
            StartCoroutine(ResetBall());
        }
        if (name == "BRCBallReset" && !FootballNet.IsHost)
        {
            StartCoroutine(ResetBall());
        }

        if (name == "BRCCountdown" && !FootballNet.IsHost)
        {
            SetScoreUICountdown(payload);
        }
        if (name == "BRCCountdownEnd" && !FootballNet.IsHost)
        {
            UpdateScoreUI(redScore, blueScore);
        }

        // Requests go through the host's own guards: TryResetBall's reset check and StartNewGame's
        // game-over check.
        if (name == "BRCRequestReset" && FootballNet.IsHost) TryResetBall();
        if (name == "BRCRequestNewGame" && FootballNet.IsHost) StartNewGame();
    }

    /// <summary>
    /// Same steps and timing as Countdown, but it leaves resetting alone. Because it runs on a
    /// client, SetScoreUICountdown relays nothing.
    /// </summary>
    IEnumerator ClientCountdown()
    {
        string[] steps = { "3", "2", "1", "GO!" };
        foreach (var step in steps)
        {
            SetScoreUICountdown(step);
            yield return new WaitForSeconds(step == "GO!" ? 0.8f : 1f);
        }
        UpdateScoreUI(redScore, blueScore);
        if (countdownUIRoot != null) countdownUIRoot.SetActive(false);
    }

    /// <summary>
    /// Starts from the local id and lowers it over the known players. With local id 5 and players
    /// {7, 3}, the result is 3.
    /// </summary>
    ushort GetLowestKnownId()
    {
        ushort lowest = FootballNet.LocalId;
        foreach (var id in FootballNet.Players)
            if (id < lowest) lowest = id;
        return lowest;
    }

    // ===================================================================
    // Score / Reset UI
    // ===================================================================

    void CreateScoreUI()
    {
        // Needs a scene object named "ResetUI". Without it scoreUIText stays null, and
        // UpdateScoreUI and SetScoreUIWin return at once.
        GameObject uiAnchor = GameObject.Find("ResetUI");
        if (uiAnchor == null)
        {
            Logger.LogWarning(string.Format("{0} ResetUI anchor not found.", LOG));
            return;
        }

        scoreAnchor = uiAnchor.transform;
        scoreUIRoot = new GameObject("ScoreUI");
        scoreUIRoot.transform.SetParent(scoreAnchor, false);
        scoreUIRoot.transform.localScale = Vector3.one * uiScale;
        scoreUIRoot.transform.localPosition = Vector3.zero;

        // A 300 by 80 pixel canvas, which at uiScale 0.01 is 3 by 0.8 world units.
        Vector2 size = new Vector2(300, 80);
        Canvas canvas = scoreUIRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = Camera.main;

        RectTransform rootRt = scoreUIRoot.GetComponent<RectTransform>();
        rootRt.sizeDelta = size;

        GameObject bgObj = new GameObject("BG");
        bgObj.transform.SetParent(scoreUIRoot.transform, false);
        var bg = bgObj.AddComponent<Image>();
        bg.color = new Color(0, 0, 0, 0.55f);
        RectTransform bgRt = bgObj.GetComponent<RectTransform>();
        bgRt.sizeDelta = size;

        GameObject textObj = new GameObject("Text");
        textObj.transform.SetParent(scoreUIRoot.transform, false);
        scoreUIText = textObj.AddComponent<TextMeshProUGUI>();
        scoreUIText.alignment = TextAlignmentOptions.Center;
        scoreUIText.fontSize = 28;
        scoreUIText.fontStyle = FontStyles.Bold;
        scoreUIText.color = Color.white;
        RectTransform textRt = textObj.GetComponent<RectTransform>();
        textRt.sizeDelta = size;

        UpdateScoreUI(0, 0);
    }

    void CreateDebugUI()
    {
        // Screen overlay root, background under it and the text under that; Cleanup destroys the
        // text's grandparent.
        GameObject debugRoot = new GameObject("DebugUI");
        Canvas canvas = debugRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;

        // A screen-space overlay needs no scale factor, so these sizes are in screen pixels.
        Vector2 size = new Vector2(260, 200);
        GameObject bgObj = new GameObject("BG");
        bgObj.transform.SetParent(debugRoot.transform, false);
        var bg = bgObj.AddComponent<Image>();
        bg.color = new Color(0, 0, 0, 0.55f);
        RectTransform bgRt = bgObj.GetComponent<RectTransform>();
        bgRt.sizeDelta = size;

        GameObject textObj = new GameObject("Text");
        textObj.transform.SetParent(bgObj.transform, false);
        debugText = textObj.AddComponent<TextMeshProUGUI>();
        debugText.fontSize = 14;
        debugText.color = Color.white;
        RectTransform textRt = textObj.GetComponent<RectTransform>();
        textRt.sizeDelta = size;
    }

    /// <summary>
    /// Restores the font size and color, because SetScoreUIWin changes both. With red 2, blue 1,
    /// limit 5 and key B, the text reads "2 - 1" in team colors, then "First to 5 • B to reset".
    /// </summary>
    void UpdateScoreUI(int red, int blue)
    {
        if (scoreUIText == null) return;
        scoreUIText.fontSize = 28;
        scoreUIText.color = Color.white;
        scoreUIText.text = string.Format("<color=#ff5555>{0}</color>  -  <color=#5599ff>{1}</color>\n", red, blue)
                         + string.Format("<size=16>First to {0} • {1} to reset</size>", scoreLimit.Value, resetKey.Value);
    }

    /// <summary>
    /// "GO!" shows smaller and green, other steps larger and white. On the host each step is also
    /// relayed: "GO!" goes out as BRCCountdownEnd and the other steps as BRCCountdown.
    /// </summary>
    void SetScoreUICountdown(string step)
    {
        if (countdownUIRoot == null || countdownText == null) return;
        countdownUIRoot.SetActive(true);
        countdownText.fontSize = step == "GO!" ? 72 : 88;
        countdownText.color = step == "GO!" ? Color.green : Color.white;
        countdownText.text = step;

        if (FootballNet.IsHost)
        {
            if (step == "GO!") ACNBridge.Broadcast("BRCCountdownEnd", step);
            else ACNBridge.Broadcast("BRCCountdown", step);
        }
    }

    /// <summary>
    /// The win text stays until UpdateScoreUI next rewrites the score line.
    /// </summary>
    void SetScoreUIWin(string winnerName, Color winColor)
    {
        if (scoreUIText == null) return;
        scoreUIText.fontSize = 32;
        scoreUIText.color = winColor;
        scoreUIText.text = string.Format("{0} WINS!\n<size=16>Press {1} to play again</size>", winnerName, resetKey.Value);
    }

    // ===================================================================
    // Unity lifecycle
    // ===================================================================

    void Update()
    {
        // Does nothing until Init has found the ball and its body in an active scene.
        if (!isActiveScene || ball == null || ballRb == null) return;

        if (Input.GetKeyDown(resetKey.Value)) TryResetBall();

        // Only the host restarts a ball that falls below y = -50. The resetting guard stops a new
        // ResetBall from starting every frame while one is already running.
        if (FootballNet.IsHost && ball.transform.position.y < -50f && !resetting)
            StartCoroutine(ResetBall());

        if (!FootballNet.IsHost)
        {
            var bsc = ball.GetComponent<BallSyncClient>();
            desync = bsc != null ? bsc.Desync : 0f;
        }
        else desync = 0f;

        if (debugText != null)
        {
            // Ping shows the seconds since the last ball delta on a client, and 0 on the host.
            debugText.text =
                "ROLE: " + (FootballNet.IsHost ? "HOST" : "CLIENT") + "\n" +
                string.Format("Players: {0}\n", FootballNet.Players.Count) +
                string.Format("LocalID: {0}\n", FootballNet.LocalId) +
                string.Format("BallY: {0:F2}\n", ball.transform.position.y) +
                string.Format("Vel: {0:F2}m/s\n", ballRb.velocity.magnitude) +
                string.Format("Ping: {0:F2}s\n", FootballNet.IsHost ? 0f : Time.time - lastSyncTime) +
                string.Format("Desync: {0:F2}m\n", desync) +
                string.Format("Red: {0} Blue: {1}\n", redScore, blueScore) +
                string.Format("Resetting: {0} GameOver: {1}", resetting, gameOver);
        }

        // The field is a box rotated -45° about Y around a fixed center. The ball is clamped in
        // field space to x within ±5 and z between -6.5 and 11 (behindGoals). Height isn't
        // limited.
        Vector3 fieldCenter = new Vector3(-36f, 34f, 57.5f);
        float halfX = 5f;
        float halfZMin = 8.5f;
        float halfZMax = 6.5f;
        float behindGoals = 11f;
        float fieldRotY = -45f;

        if (ball != null && ballRb != null && FootballNet.IsHost)
        {
            Quaternion fieldRot = Quaternion.Euler(0, fieldRotY, 0);
            Quaternion invRot = Quaternion.Inverse(fieldRot);
            // Both the position and the velocity are rotated into field space, so each limit
            // becomes a plain per-axis comparison.
            Vector3 localPos = invRot * (ball.transform.position - fieldCenter);
            Vector3 localVel = invRot * ballRb.velocity;
            bool outOfBounds = false;

            // On crossing a side, the ball is put back on the limit and that velocity part is
            // turned inward at the same speed. For example, x = 6 with vx = +3 becomes x = 5 with
            // vx = -3.
            if (localPos.x > halfX)
            {
                localPos.x = halfX;
                localVel.x = -Mathf.Abs(localVel.x);
                outOfBounds = true;
            }
            else if (localPos.x < -halfX)
            {
                localPos.x = -halfX;
                localVel.x = Mathf.Abs(localVel.x);
                outOfBounds = true;
            }

            if (localPos.z > behindGoals)
            {
                localPos.z = behindGoals;
                localVel.z = -Mathf.Abs(localVel.z);
                outOfBounds = true;
            }
            else if (localPos.z < -halfZMax)
            {
                localPos.z = -halfZMax;
                localVel.z = Mathf.Abs(localVel.z);
                outOfBounds = true;
            }

            // Written back only when a limit was hit, rotating out of field space the same way.
            if (outOfBounds)
            {
                ball.transform.position = fieldCenter + fieldRot * localPos;
                ballRb.velocity = fieldRot * localVel;
            }
        }
    }

    /// <summary>
    /// Runs after Update, so the labels follow positions from this frame. It is skipped while the
    /// main camera is missing or sits exactly at the origin.
    /// </summary>
    void LateUpdate()
    {
        if (!isActiveScene) return;

        Camera cam = Camera.main;
        if (cam == null) return;
        if (cam.transform.position == Vector3.zero) return;

        // Goal UIs
        foreach (var kvp in goalUIs)
        {
            var ui = kvp.Value;
            if (ui == null || ui.root == null) continue;
            // Each goal label is moved uiHeight above its watcher every frame, since it has no
            // parent.
            ui.root.transform.position = ui.watcher.transform.position + Vector3.up * uiHeight;
            FaceCamera(ui.root, cam);
        }

        // Score and countdown UIs
        if (scoreUIRoot != null) FaceCamera(scoreUIRoot, cam);
        if (countdownUIRoot != null) FaceCamera(countdownUIRoot, cam);
    }

    /// <summary>
    /// LookRotation points the object's forward at the camera. The 180° turn then points it away,
    /// because a world-space canvas reads correctly when its forward faces away from the viewer. It
    /// returns early when the camera and object are at the same point, which would give a zero
    /// direction.
    /// </summary>
    void FaceCamera(GameObject obj, Camera cam)
    {
        if (cam == null || obj == null) return;
        Vector3 dir = cam.transform.position - obj.transform.position;
        if (dir == Vector3.zero) return;
        obj.transform.rotation = Quaternion.LookRotation(dir);
        obj.transform.Rotate(0, 180f, 0);
    }
}
