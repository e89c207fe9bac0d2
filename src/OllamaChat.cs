/*
 * Runs a game-master chat against a local Ollama server. In solo play, player input goes into a
 * per-model conversation history, through an attack-intent classifier, and then into a streamed
 * chat request. In an online session, input goes to a network relay instead, while relayed
 * messages are queued into the same classify-and-send pipeline. Streamed tokens collect in a
 * shared buffer that a typewriter coroutine reveals character by character, hiding colon-bearing
 * bracket tags when the command protocol is on. Finished replies are appended to the history,
 * written to a JSON file, logged and parsed into commands, and a combat tag seen mid-stream aborts
 * the request early. The isWaitingForResponse flag and the typewriter coroutine handle together
 * gate the send button.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Antigravity.Combat;

using UnityEngine.Networking;
using Antigravity.IA;

// === Classes JSON Ollama ===
[Serializable]
public class OllamaMessage
{
    public string role;    // "user", "system", "assistant"
    public string content;
}

/// <summary>
/// JsonUtility serialises these public fields under their exact names, so each field name is also
/// the JSON key sent to the chat endpoint.
/// </summary>
[Serializable]
public class OllamaChatRequest
{
    public string model;
    public List<OllamaMessage> messages;
    public bool stream;
    /// <summary>
    /// SendMessageCoroutine always sets this to -1; Ollama reads a negative keep_alive as keeping
    /// the model loaded after the request.
    /// </summary>
    public int keep_alive;
}

public class OllamaChat : MonoBehaviour
{
    /// <summary>
    /// Set once by the first instance to run Awake; because the object survives scene loads, its
    /// conversation history survives them too.
    /// </summary>
    public static OllamaChat Instance { get; private set; }
    void Awake()
    {
        // A later duplicate destroys its own GameObject and returns before touching Instance, so
        // the first instance and its history stay in charge.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        // This can be null when the GameObject has no Canvas; OnGameStateChanged checks for that
        // before toggling visibility.
        _rootCanvas = GetComponent<Canvas>();
    }


    [Header("UI References")]
    public TMP_InputField inputField;
    public Button sendButton;
    public Image loadingImage;
    /// <summary>
    /// When set, only its CanvasGroup is restored, and only when the first streamed token arrives;
    /// a null panel is skipped.
    /// </summary>
    [HideInInspector] public GameObject chatPanel;
    public ChatUI chatUI;

    [Header("Ollama Settings")]
    public string modelName;
    /// <summary>
    /// Raised with the full raw reply, tags included, after a streamed reply completes and before
    /// it is added to the history or finishes typing out.
    /// </summary>
    public event Action<string> OnMjResponseReady;

    [Header("Typewriter Settings")]
    public float typeSpeed = 0.03f;

    /// <summary>
    /// True while the classifier request or a chat stream is in flight; the send button ignores
    /// input while it is set, but the network queue does not check it.
    /// </summary>
    private bool isWaitingForResponse = false;
    /// <summary>
    /// Stores player, system and relayed messages with the "user" role and streamed replies with
    /// the "assistant" role. The protocol message and the reminders are never stored;
    /// GetTrimmedHistory adds them per request.
    /// </summary>
    private List<OllamaMessage> conversationHistory = new List<OllamaMessage>();

    public void SetModel(string newModelName)
    {
        // The history is cleared but not reloaded from disk. Callers wanting the saved context can
        // pass the result of LireHistoriqueJson to ChargerHistorique afterwards.
        modelName = newModelName;
        conversationHistory.Clear();
        Debug.Log($"[OllamaChat] Modele defini : {modelName} — historique reinitialise.");
    }

    /// <summary>
    /// Charge un historique existant dans la mémoire du MJ (ex: après un combat).
    /// Doit être appelé AVANT AddMessage pour que l'IA ait le contexte.
    /// </summary>
    public void ChargerHistorique(List<OllamaMessage> messages)
    {
        conversationHistory.Clear();
        // The list itself is not kept, only its elements. A null argument makes AddRange throw
        // ArgumentNullException after the history has already been cleared.
        conversationHistory.AddRange(messages);
    }

    /// <summary>
    /// Lit les derniers messages d'un fichier history JSON sans toucher à conversationHistory.
    /// Retourne null si le fichier n'existe pas ou est vide.
    /// </summary>
    public static List<OllamaMessage> LireHistoriqueJson(string modelName, int maxMessages = 30)
    {
        // This must build the same path as SauvegarderHistorique. For example, "llama3:8b" becomes
        // Logs/history_llama3_8b.json.
        string modelePropre = modelName.Replace(":", "_").Replace(" ", "_");
        string chemin = System.IO.Path.Combine(Application.persistentDataPath, "Logs", "history_" + modelePropre + ".json");
        if (!System.IO.File.Exists(chemin)) return null;
        // Any read or JSON error is swallowed and reported as null, the same as a missing file.
        try
        {
            var wrapper = JsonUtility.FromJson<OllamaHistoryWrapper>(System.IO.File.ReadAllText(chemin));
            if (wrapper?.messages == null || wrapper.messages.Count == 0) return null;
            var tous = wrapper.messages;
            // Keeps only the newest entries. With 45 saved messages and maxMessages 30, debut is
            // 15 and entries 15 to 44 are returned; with 12 messages, debut is 0 and all 12 come
            // back.
            int debut = Mathf.Max(0, tous.Count - maxMessages);
            return tous.GetRange(debut, tous.Count - debut);
        }
        catch { return null; }
    }

    /// <summary>Sauvegarde silencieuse du conversationHistory courant dans logs/history_{model}.json</summary>
    private void SauvegarderHistorique()
    {
        // Nothing is written while no model is set or the history is empty, so clearing the
        // history in SetModel leaves the previous file on disk untouched.
        if (string.IsNullOrEmpty(modelName) || conversationHistory.Count == 0) return;
        try
        {
            string modelePropre = modelName.Replace(":", "_").Replace(" ", "_");
            string chemin = System.IO.Path.Combine(Application.persistentDataPath, "Logs", "history_" + modelePropre + ".json");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(chemin));
            // The whole untrimmed history is rewritten on every call. The wrapper is used because
            // JsonUtility cannot serialise a bare List as the top-level value.
            System.IO.File.WriteAllText(chemin, JsonUtility.ToJson(new OllamaHistoryWrapper { messages = conversationHistory }));
        }
        catch (Exception ex) { Debug.LogWarning($"[OllamaChat] Erreur sauvegarde historique : {ex.Message}"); }
    }

    void Start()
    {
        sendButton.onClick.AddListener(OnSendButtonClicked);
        if (loadingImage != null)
            loadingImage.gameObject.SetActive(false);

        // If GameStateManager does not exist yet when Start runs, no subscription is made and the
        // canvas is never toggled by state changes.
        if (GameStateManager.Instance != null)
            GameStateManager.Instance.OnStateChanged += OnGameStateChanged;
    }

    private void OnGameStateChanged(GameState newState)
    {
        // The canvas is shown only in the Combat and Resolution states and hidden in every other
        // state.
        if (_rootCanvas != null)
            _rootCanvas.enabled = (newState == GameState.Combat || newState == GameState.Resolution);
    }

    private void OnSendButtonClicked()
    {
        // Empty input is ignored, as is input typed while a reply is still pending or being typed
        // out, so only one request runs at a time.
        if (string.IsNullOrEmpty(inputField.text) || isWaitingForResponse || _typewriterCoroutine != null) return;
        string userMsg = inputField.text;
        // The field is cleared before either path sends, so the text lives on only in userMsg.
        inputField.text = "";

        var nm = Unity.Netcode.NetworkManager.Singleton;
        // A session counts as online only while the NetworkManager is listening; otherwise the
        // message takes the local path into the history and the classifier.
        bool isOnline = nm != null && nm.IsListening;

        if (!isOnline)
        {
            // Solo — règles actuelles inchangées.
            AddMessage(ChatActor.Player, userMsg, true);
            return;
        }

        var relay = Antigravity.IA.Networking.NetworkedChatRelay.Instance;
        if (relay == null)
        {
            Debug.LogWarning("[OllamaChat] Session réseau active mais NetworkedChatRelay absent : message non envoyé.");
            return;
        }
        // Affichage local du message du joueur local, puis envoi via le relais réseau.
        string localName = string.IsNullOrEmpty(ConnectionCompte.LoggedInUser) ? "You" : ConnectionCompte.LoggedInUser;
        // Online, the local message is only displayed here under the account name, or "You" when
        // none is logged in; this method adds nothing to conversationHistory.
        chatUI.AddMessage("player", localName, userMsg);
        relay.SubmitPlayerMessage(userMsg);
    }

    /// <summary>Affiché chez les autres joueurs (et localement côté hôte) sans toucher l'historique IA.</summary>
    public void DisplayRemotePlayerMessage(string senderName, string message)
    {
        // Display and log only; the AI history is fed separately by
        // ProcessRemotePlayerMessageForAI.
        chatUI.AddMessage("player", senderName, message);
        ConversationLogger.Log(senderName, message);
    }

    // === Pipeline IA côté joueur non-hôte ===
    private readonly Queue<string> _pendingNetworkAiMessages = new Queue<string>();
    /// <summary>
    /// Guards against a second drain coroutine, so relayed messages reach the model one at a time.
    /// </summary>
    private bool _networkAiPipelineRunning = false;

    /// <summary>
    /// Déclenche la copie locale du pipeline IA sur un message reçu du réseau,
    /// SANS l'afficher. Chaque joueur alimente ainsi sa propre conversationHistory.
    /// </summary>
    public void ProcessRemotePlayerMessageForAI(string message)
    {
        // The message is queued first; if a drain is already running, it will pick this message up
        // before finishing.
        _pendingNetworkAiMessages.Enqueue(message);
        if (!_networkAiPipelineRunning)
            StartCoroutine(ProcessNetworkAiQueue());
    }

    private IEnumerator ProcessNetworkAiQueue()
    {
        _networkAiPipelineRunning = true;
        while (_pendingNetworkAiMessages.Count > 0)
        {
            string message = _pendingNetworkAiMessages.Dequeue();
            // Each relayed message is stored as a user turn and saved before classification. The
            // next message is dequeued only after the whole classify, reply and optional
            // correction chain has finished.
            conversationHistory.Add(new OllamaMessage { role = "user", content = message });
            SauvegarderHistorique();
            yield return StartCoroutine(ClassifyThenSend(message));
        }
        _networkAiPipelineRunning = false;
    }

    public enum ChatActor { IA, Player, System }

    public void AddMessage(ChatActor actor, string message, bool sendToAI = false, bool log = true)
    {
        // These role strings are for the chat UI and differ from the Ollama roles written into the
        // history.
        string role = actor == ChatActor.Player ? "player" : actor == ChatActor.IA ? "mj" : "system";
        string name = actor == ChatActor.Player ? "You" : actor == ChatActor.IA ? "MJ" : "System";

        // Player and system text enters the AI history immediately, even when sendToAI is false;
        // IA text does not.
        if (actor != ChatActor.IA)
        {
            conversationHistory.Add(new OllamaMessage { role = "user", content = message });
            SauvegarderHistorique();
        }

        if (actor == ChatActor.IA)
        {
            // IA messages are typed out through TypeText without setting _typewriterCoroutine or
            // isWaitingForResponse, so they do not block the send button.
            StartCoroutine(TypeText(role, name, message, log));
        }
        else
        {
            chatUI.AddMessage(role, name, message);
            if (log) ConversationLogger.Log(name, message);
            // Player messages go through the attack classifier first. System messages skip it and
            // are sent directly with the missed-combat check enabled.
            if (sendToAI)
            {
                if (actor == ChatActor.Player)
                    StartCoroutine(ClassifyThenSend(message));
                else
                    StartCoroutine(SendMessageCoroutine(checkForMissedCombat: true));
            }
        }
    }

    private enum AttackClassification { None, Provocation, Attack }

    /// <summary>
    /// Model names passed to the generate endpoint; the local Ollama server must have models under
    /// these names.
    /// </summary>
    private const string ClassifierModel = "classificateur_attaque";
    private const string NarrationClassifierModel = "classificateur_narration_attaque";

    private IEnumerator ClassifyThenSend(string playerMessage)
    {
        // The result picks the request options. Attack adds the attack reminder to the request,
        // Provocation enables the narration check after the reply, and None sends a plain request.
        AttackClassification classification = AttackClassification.None;
        // The send button waits for the classifier too; SendMessageCoroutine takes the flag over
        // in the same frame.
        isWaitingForResponse = true;
        // The lambda writes into the local variable, and yielding the nested coroutine waits for
        // the classifier request to finish first.
        yield return StartCoroutine(ClassifyAttackIntent(playerMessage, result => classification = result));
        // Cleared only briefly, because SendMessageCoroutine sets the flag again before the next
        // frame runs.
        isWaitingForResponse = false;
        yield return StartCoroutine(SendMessageCoroutine(
            injectAttackReminder: classification == AttackClassification.Attack,
            injectSelfCorrectionReminder: false,
            isCorrectionAttempt: false,
            checkForMissedCombat: classification == AttackClassification.Provocation));
    }

    private IEnumerator ClassifyAttackIntent(string playerMessage, Action<AttackClassification> callback)
    {
        string prompt = $"Message du joueur : \"{playerMessage}\"";
        string jsonRequest = JsonUtility.ToJson(new OllamaGenerateRequest
        {
            model = ClassifierModel,
            prompt = prompt,
            stream = false
        });

        // A non-streaming generate call; the disposal at the end of the using block happens after
        // the callback has run.
        using (UnityWebRequest req = new UnityWebRequest("http://localhost:11434/api/generate", "POST"))
        {
            byte[] body = Encoding.UTF8.GetBytes(jsonRequest);
            req.uploadHandler = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            yield return req.SendWebRequest();

            // HTTP or parse failures leave None, so the chat continues as a plain request.
            AttackClassification result = AttackClassification.None;
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var response = JsonUtility.FromJson<OllamaGenerateResponse>(req.downloadHandler.text);
                    // PROVOCATION is tested before OUI, so a reply containing both counts as
                    // Provocation. "NON" contains neither word and gives None; " oui." normalises
                    // to "OUI." and gives Attack.
                    string normalized = (response?.response ?? "").Trim().ToUpperInvariant();
                    if (normalized.Contains("PROVOCATION")) result = AttackClassification.Provocation;
                    else if (normalized.Contains("OUI")) result = AttackClassification.Attack;
                    Debug.Log($"[OllamaChat][Classifier] Reponse brute: '{response?.response}' -> classification={result}");
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[OllamaChat][Classifier] Erreur parsing reponse: {e.Message}");
                }
            }
            else
            {
                Debug.LogWarning($"[OllamaChat][Classifier] Erreur HTTP: {req.error}");
            }
            // Invoked exactly once on every path, success or failure.
            callback?.Invoke(result);
        }
    }

    /// <summary>
    /// Classifie une narration MJ comme description (OUI) ou non (NON) d'une attaque physique.
    /// </summary>
    private IEnumerator ClassifyNarrationForMissedAttack(string mjText, Action<bool> callback)
    {
        string prompt = $"Narration : \"{mjText}\"";
        string jsonRequest = JsonUtility.ToJson(new OllamaGenerateRequest
        {
            model = NarrationClassifierModel,
            prompt = prompt,
            stream = false
        });

        using (UnityWebRequest req = new UnityWebRequest("http://localhost:11434/api/generate", "POST"))
        {
            byte[] body = Encoding.UTF8.GetBytes(jsonRequest);
            req.uploadHandler = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            yield return req.SendWebRequest();

            // Defaults to false, so a failed call never triggers a corrective resend.
            bool describesAttack = false;
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var response = JsonUtility.FromJson<OllamaGenerateResponse>(req.downloadHandler.text);
                    string normalized = (response?.response ?? "").Trim().ToUpperInvariant();
                    // Substring match after upper-casing: "oui" or "Oui, clairement" count as an
                    // attack, anything else does not.
                    describesAttack = normalized.Contains("OUI");
                    Debug.Log($"[OllamaChat][NarrationClassifier] Reponse brute: '{response?.response}' -> describesAttack={describesAttack}");
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[OllamaChat][NarrationClassifier] Erreur parsing reponse: {e.Message}");
                }
            }
            else
            {
                Debug.LogWarning($"[OllamaChat][NarrationClassifier] Erreur HTTP: {req.error}");
            }
            callback?.Invoke(describesAttack);
        }
    }

    // 🔤 Méthode pour simuler l’effet machine à écrire
    private IEnumerator TypeText(string role, string name, string text, bool log)
    {
        // Starts an empty bubble that the loop fills. Unlike TypewriterStream, this path hides no
        // tags.
        chatUI.AddMessage(role, name, "", false);

        foreach (char c in text)
        {
            chatUI.AppendToLastMessage(c.ToString());
            // Typing takes at least length times typeSpeed; 200 characters at 0.03 take roughly 6
            // seconds or more, since each wait lasts at least one frame.
            yield return new WaitForSeconds(typeSpeed);
        }
        chatUI.EndParagraph();

        // Logging happens only after the last character is shown.
        if (log) ConversationLogger.Log(name, text);
    }

    // === Protocole de commandes IA (balises pour MJ local) ===
    // Quand activé, le MJ local reçoit un message d'amorçage (re-envoyé à chaque
    // requête, donc préservé par le trim de l'historique) lui décrivant les balises
    // disponibles.
    [Header("Protocole de commandes IA")]
    [Tooltip("Si activé, injecte au MJ un guide pour utiliser les balises [HP:-20], [STAT:Force,-3,30s], [BUFF:...], [DICE_REQUEST:d20].")]
    public bool enableCommandProtocol = false;

    // === Performance ===
    [Header("Performance")]
    [Tooltip("Nombre max d'échanges récents envoyés à Ollama (le 1er message système est toujours conservé)")]
    public int maxHistoryMessages = 10;

    // === Streaming (tokens affichés au fil de l'eau) ===
    private bool _streamDone;
    /// <summary>
    /// Written by SendMessageCoroutine and read at the same time by TypewriterStream; it is cleared
    /// at the start of each chat request.
    /// </summary>
    private StringBuilder _streamBuffer = new StringBuilder();
    /// <summary>
    /// Non-null while streamed text is still being revealed. The send button checks it, and
    /// TypewriterStream nulls it when typing ends.
    /// </summary>
    private Coroutine _typewriterCoroutine;
    // Cache le message protocole pour ne pas l'allouer à chaque envoi
    private OllamaMessage _protocolMessage;

    private Canvas _rootCanvas;

    private IEnumerator SendMessageCoroutine(
        bool injectAttackReminder = false,
        bool injectSelfCorrectionReminder = false,
        bool isCorrectionAttempt = false,
        bool checkForMissedCombat = false)
    {
        // This exits before setting the waiting flag or the loading image, so nothing needs
        // restoring afterwards.
        if (string.IsNullOrEmpty(modelName))
        {
            Debug.LogWarning("[OllamaChat] Modèle non défini");
            yield break;
        }

        isWaitingForResponse = true;
        if (loadingImage != null) loadingImage.gameObject.SetActive(true);

        var request = new OllamaChatRequest
        {
            model      = modelName,
            messages   = GetTrimmedHistory(injectAttackReminder, injectSelfCorrectionReminder),
            stream     = true,
            keep_alive = -1
        };

        string jsonBody = JsonUtility.ToJson(request);
        Debug.Log($"[OllamaChat] Envoi streaming → model='{modelName}'");
        Debug.Log($"[OllamaChat][DEBUG TEMP] Corps JSON envoye ({jsonBody.Length} caracteres) : {jsonBody}");

        // Setting contentType on the upload handler supplies the Content-Type header for the JSON
        // body.
        var uploadHandler   = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody)) { contentType = "application/json" };
        var streamHandler   = new OllamaStreamingHandler();

        // This request is not in a using block; it is disposed by hand on both exit paths after
        // the polling loop.
        var req = new UnityWebRequest("http://localhost:11434/api/chat", "POST");
        req.uploadHandler   = uploadHandler;
        req.downloadHandler = streamHandler;
        // Not yielded; the loop below polls the streaming handler each frame so tokens are handled
        // as they arrive.
        req.SendWebRequest();

        // Stops a typewriter left from an earlier reply, so only one reader consumes the shared
        // buffer.
        if (_typewriterCoroutine != null) { StopCoroutine(_typewriterCoroutine); _typewriterCoroutine = null; }
        _streamBuffer.Clear();

        _streamDone = false;
        bool bubbleCreated         = false;
        bool interruptedForCombat  = false;
        ParseResult earlyCombatParse = null;

        // The loop keeps running after the request completes until every queued token has been
        // moved into the buffer.
        while (!req.isDone || streamHandler.HasPendingTokens)
        {
            bool appendedAnyToken = false;
            while (streamHandler.TryDequeueToken(out string token))
            {
                // The bubble and typewriter start only with the first token, so a request that
                // yields no token never creates an empty MJ bubble.
                if (!bubbleCreated)
                {
                    // 1er token reçu → on coupe le loading, on lance le typewriter
                    if (loadingImage != null) loadingImage.gameObject.SetActive(false);
                    LoadingScreenManager.Instance?.FinishAndHide();
                    // Restaurer le chat avant chatUI.AddMessage pour éviter une bulle MJ invisible.
                    if (chatPanel != null)
                    {
                        var cg = chatPanel.GetComponent<CanvasGroup>();
                        if (cg != null) { cg.alpha = 1f; cg.interactable = true; cg.blocksRaycasts = true; }
                    }
                    chatUI.AddMessage("mj", "MJ", "", false);
                    _typewriterCoroutine = StartCoroutine(TypewriterStream());
                    bubbleCreated = true;
                }
                _streamBuffer.Append(token);
                appendedAnyToken = true;
            }

            // Détection du combat dès qu'une balise [COMBAT] complète est dans
            // le buffer : on coupe le stream HTTP en cours, on n'attend pas la
            // fin de la narration de l'IA.
            if (appendedAnyToken && enableCommandProtocol)
            {
                // The whole buffer is reparsed after every frame that added tokens, so each check
                // grows with the length of the reply.
                var earlyParse = AICommandParser.Parse(_streamBuffer.ToString());
                if (earlyParse.Commands.Exists(c => c.Type == AICommandType.CombatStart))
                {
                    earlyCombatParse      = earlyParse;
                    interruptedForCombat  = true;
                    // Abort makes req.result non-Success, which is why the error check below is
                    // skipped when interruptedForCombat is set.
                    req.Abort();
                    break;
                }
            }
            yield return null;
        }

        if (loadingImage != null) loadingImage.gameObject.SetActive(false);

        if (!interruptedForCombat && req.result != UnityWebRequest.Result.Success)
        {
            // When a download handler exists, its text is logged alongside the error.
            string body = req.downloadHandler != null ? req.downloadHandler.text : "";
            Debug.LogError($"[OllamaChat] Erreur HTTP : {req.error} | Body: {body}");
            req.Dispose();
            isWaitingForResponse = false;
            // Marking the stream done lets a running typewriter finish whatever partial text
            // arrived; that text is never added to the history.
            _streamDone = true;
            yield break;
        }

        req.Dispose();

        string fullText = _streamBuffer.ToString();
        // An empty reply adds nothing to the history and executes no commands.
        if (string.IsNullOrEmpty(fullText))
        {
            Debug.LogError("[OllamaChat] Réponse vide.");
            isWaitingForResponse = false;
            _streamDone = true;
            yield break;
        }

        // After a combat interruption this holds only what had arrived when the stream was cut,
        // which includes the combat tag.
        OnMjResponseReady?.Invoke(fullText);
        conversationHistory.Add(new OllamaMessage { role = "assistant", content = fullText });
        SauvegarderHistorique();
        ConversationLogger.Log("MJ", fullText);
        // The button stays blocked until typing ends, because _typewriterCoroutine is still set.
        isWaitingForResponse = false;
        _streamDone = true;
        // Waiting here means commands such as starting combat run only after the narration has
        // been fully shown.
        if (_typewriterCoroutine != null) yield return _typewriterCoroutine;

        // Protocole de commandes IA : en cas d'interruption pour combat, on
        // réutilise le ParseResult obtenu pendant le stream au lieu de réparser.
        if (enableCommandProtocol)
        {
            // Reusing the stream-time parse avoids parsing the same text twice; fullText contains
            // the same characters.
            var parse = interruptedForCombat
                ? earlyCombatParse
                : AICommandParser.Parse(fullText);
            bool hasCombatStart = parse.Commands.Exists(c => c.Type == AICommandType.CombatStart);

            if (parse.Commands.Count > 0)
            {
                Debug.Log($"[OllamaChat] {parse.Commands.Count} commande(s) MJ détectée(s)." +
                          (interruptedForCombat ? " (flux MJ interrompu au combat)" : ""));
                // All parsed commands are handed over in one call; without an executor they are
                // only reported.
                if (GameActionExecutor.Instance != null)
                    GameActionExecutor.Instance.Execute(parse.Commands);
                else
                    Debug.LogWarning("[OllamaChat] Commandes détectées mais GameActionExecutor.Instance est null.");
            }

            // Détection du MJ qui "oublie" de tagger une attaque : un classificateur
            // dédié décide si la narration décrit une attaque physique ; si oui,
            // relance corrective.
            if (!interruptedForCombat && !hasCombatStart && !isCorrectionAttempt && checkForMissedCombat)
            {
                // The narration check runs only for Provocation or system messages, when the reply
                // has no combat tag and is not itself a correction. A correction passes
                // isCorrectionAttempt true, so each exchange gets at most one corrective resend.
                bool describesAttack = false;
                yield return StartCoroutine(ClassifyNarrationForMissedAttack(fullText, result => describesAttack = result));
                if (describesAttack)
                {
                    Debug.Log("[OllamaChat] Narration MJ jugée comme attaque non taguée -> relance corrective.");
                    // The correction reply is appended as a second assistant turn after the first
                    // one; the reminder that prompted it is not stored.
                    yield return StartCoroutine(SendMessageCoroutine(
                        injectAttackReminder: false,
                        injectSelfCorrectionReminder: true,
                        isCorrectionAttempt: true,
                        checkForMissedCombat: false));
                }
            }
        }
    }

    private List<OllamaMessage> GetTrimmedHistory(bool injectAttackReminder = false, bool injectSelfCorrectionReminder = false)
    {
        var messages = new List<OllamaMessage>();
        if (enableCommandProtocol)
            messages.Add(GetProtocolMessage());

        // For example, with maxHistoryMessages 10: an 11-entry history is sent whole, while a
        // 15-entry one sends entry 0 plus entries 5 to 14. With a limit of 0 and more than one
        // entry, only entry 0 is sent.
        if (conversationHistory.Count <= maxHistoryMessages + 1)
        {
            messages.AddRange(conversationHistory);
        }
        else
        {
            // Le 1er message est toujours conservé, puis les échanges les plus récents.
            messages.Add(conversationHistory[0]);
            for (int i = conversationHistory.Count - maxHistoryMessages; i < conversationHistory.Count; i++)
                messages.Add(conversationHistory[i]);
        }

        if (injectAttackReminder)
            messages.Add(GetAttackReminderMessage());
        if (injectSelfCorrectionReminder)
            messages.Add(GetSelfCorrectionReminderMessage());
        return messages;
    }

    /// <summary>
    /// A new instance is built for each request and never enters conversationHistory.
    /// </summary>
    private OllamaMessage GetAttackReminderMessage()
    {
        return new OllamaMessage
        {
            role = "user",
            content =
                "[Rappel système] Le joueur vient de décrire une attaque physique réelle et immédiate. " +
                "Réponds UNIQUEMENT par une phrase d'accroche courte, PUIS la balise " +
                "[COMBAT:ennemis=TYPE*N,objectif=OBJ] ou [RENCONTRE:id] si la situation correspond " +
                "à une rencontre déjà écrite dans le scénario, PUIS arrête-toi complètement. " +
                "N'écris rien d'autre : pas de déroulé de combat, pas d'issue, pas de dégâts."
        };
    }

    private OllamaMessage GetSelfCorrectionReminderMessage()
    {
        return new OllamaMessage
        {
            role = "user",
            content =
                "[Rappel système] Ta narration précédente décrit un personnage qui attaque " +
                "physiquement le joueur, maintenant, mais tu n'as pas inclus la balise combat. " +
                "Réponds UNIQUEMENT par une phrase d'accroche courte, PUIS la balise " +
                "[COMBAT:ennemis=TYPE*N,objectif=OBJ] ou [RENCONTRE:id] si la situation correspond " +
                "à une rencontre déjà écrite dans le scénario, PUIS arrête-toi complètement. " +
                "N'écris rien d'autre : pas de déroulé de combat, pas d'issue, pas de dégâts."
        };
    }

    private OllamaMessage GetProtocolMessage()
    {
        // Message d'amorçage décrivant le protocole de balises au MJ, mis en cache.
        if (_protocolMessage != null) return _protocolMessage;
        _protocolMessage = new OllamaMessage
        {
            role    = "user",
            content =
                "PROTOCOLE DE JEU — En plus de raconter l'histoire, tu peux agir sur le personnage du joueur en insérant des balises invisibles dans tes réponses. Le joueur ne les verra pas, elles seront automatiquement appliquées sur sa fiche.\n\n" +
                "Balises disponibles :\n" +
                "• [HP:-20]  ou  [HP:+10]  → modifie les points de vie\n" +
                "• [MANA:-15]  ou  [MANA:+5]  → modifie le mana\n" +
                "• [STAT:NomStat,-3,30s]  → modifie une stat pendant 30 secondes (ex : Agilité, Force, Dextérité…)\n" +
                "  Opérateurs : +X, -X, *X, /X, =X. Durée : Xs, Xmin, ou 'permanent'.\n" +
                "  Exemple : ton agilité divisée par 2 pendant 30s → [STAT:Agilité,/2,30s]\n" +
                "• [BUFF:Béni,60s]  ou  [DEBUFF:Empoisonné,15s]  → applique un état avec icône\n" +
                "• [REMOVE_BUFF:Empoisonné]  → retire un état\n" +
                "• [DICE_REQUEST:d20]  → demande un jet de dé au joueur (un d20, 2d6+3, etc.) le résultat te sera renvoyé automatiquement.\n" +
                "• [COMBAT:ennemis=TYPE*N,objectif=OBJ]  → bascule en mode combat 3D.\n" +
                "  Types d'ennemis disponibles : cube_rouge, cube_noir.\n" +
                "  Objectifs disponibles : KILL_ALL, SURVIVE_TIMER:N (N en secondes), FLEE_REACHED.\n" +
                "  Plusieurs types : [COMBAT:ennemis=cube_rouge*2+cube_noir*1,objectif=KILL_ALL]\n" +
                "  Le combat se déroule dans une scène séparée. À la fin tu reçois un message [COMBAT_RESULT] qui décrit l'issue : reprends la narration en tenant compte de ce résultat.\n" +
                "  IMPORTANT : le combat se joue en 3D, pas en texte. N'écris JAMAIS le déroulé du combat (coups portés, esquives, tours de jeu...) avant ou à la place de la balise. Dès que le combat doit commencer, envoie la balise immédiatement, précédée d'une seule phrase d'accroche courte.\n" +
                "  Mauvais : \"Les cubes rouges s'approchent, tu dégaines ton épée, le premier t'attaque...\" puis [COMBAT:...] à la fin.\n" +
                "  Bon : \"Trois cubes rouges surgissent de l'ombre ! [COMBAT:ennemis=cube_rouge*3,objectif=KILL_ALL]\"\n\n" +
                "Règles importantes :\n" +
                "- Place les balises naturellement dans le récit, sans les annoncer.\n" +
                "- Pour [COMBAT] spécifiquement : jamais de narration du déroulé, voir ci-dessus.\n" +
                "- Le joueur peut aussi t'envoyer un jet de dé volontaire via un bouton ; tu verras alors un message du type \"[JET DE DÉ d20 : 14]\" et tu dois en tenir compte dans la narration.\n" +
                "- N'invente pas de balises hors de cette liste."
        };
        return _protocolMessage;
    }

    /// <summary>
    /// Coroutine qui tourne en même temps que le streaming HTTP.
    /// Affiche le buffer caractère par caractère au rythme typeSpeed,
    /// et attend si le buffer est vidé (le réseau rattrape).
    /// Les balises [...] sont masquées quand le protocole de commandes est actif.
    /// </summary>
    private IEnumerator TypewriterStream()
    {
        // pos indexes the next buffer character to show. It only moves forward, because the buffer
        // is only cleared by a new request, which stops this coroutine first.
        int pos        = 0;
        bool insideTag = false;

        while (true)
        {
            // A snapshot of the length; more tokens may arrive during each wait, and the outer
            // loop picks them up.
            int bufLen = _streamBuffer.Length;

            // Avance tant qu'il reste des caractères
            while (pos < bufLen)
            {
                if (pos >= _streamBuffer.Length) break;
                char c = _streamBuffer[pos];

                if (!insideTag)
                {
                    // A '[' is examined only when the protocol is on; otherwise brackets are typed
                    // like any other character.
                    if (c == '[' && enableCommandProtocol)
                    {
                        // This is -1 while the closing bracket has not yet streamed in.
                        int closeIdx = FindClosingBracketOrStreamEnd(pos);
                        if (closeIdx < 0)
                        {
                            // Balise pas encore fermée : on attend la suite au lieu de l'afficher.
                            yield return null;
                            // The same position is retried next frame, so a half-received tag is
                            // never shown before it can be judged.
                            bufLen = _streamBuffer.Length;
                            continue;
                        }

                        // Only spans with a colon before any newline or nested '[' are hidden.
                        // "[HP:-20]" vanishes, while "[aside]" is typed out character by
                        // character.
                        if (ContainsColonBefore(pos + 1, closeIdx))
                        {
                            // The whole tag is skipped at once with no typing delay.
                            pos = closeIdx + 1;
                            continue;
                        }
                    }

                    chatUI.AppendToLastMessage(c.ToString());
                    pos++;
                    yield return new WaitForSeconds(typeSpeed);
                }
                else
                {
                    pos++;
                    if (c == ']') insideTag = false;
                }
            }

            // Buffer vide : si le stream est terminé → on sort, sinon → on attend le next token
            if (_streamDone && pos >= _streamBuffer.Length) break;

            // Waits one frame for new tokens; the loop exits only once the stream is marked done
            // and every character has been consumed.
            yield return null;
        }

        // Clearing the handle after closing the paragraph unblocks the send button.
        chatUI.EndParagraph();
        _typewriterCoroutine = null;
    }

    /// <summary>
    /// Returns the index of the first ']' after startPos. If none has arrived, it returns -1 while
    /// streaming continues, or the last buffer index once the stream is done.
    /// </summary>
    private int FindClosingBracketOrStreamEnd(int startPos)
    {
        for (int i = startPos + 1; i < _streamBuffer.Length; i++)
        {
            if (_streamBuffer[i] == ']') return i;
        }

        // Une balise peut être coupée par la fin volontaire du stream pendant
        // l'interruption combat. Dans ce cas, il ne faut jamais l'afficher en
        // attendant une fermeture qui n'arrivera plus.
        return _streamDone ? _streamBuffer.Length - 1 : -1;
    }

    private bool ContainsColonBefore(int start, int endExclusive)
    {
        // The end index is exclusive; in the stream-end case it is the last index, so the final
        // character is not scanned.
        for (int i = start; i < endExclusive && i < _streamBuffer.Length; i++)
        {
            char c = _streamBuffer[i];
            if (c == ':') return true;
            // A newline or a second '[' ends the search, so text spanning lines or nested brackets
            // is typed normally.
            if (c == '\n' || c == '[') return false;
        }

        return false;
    }
}
