using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Reçoit la réponse en streaming de /api/chat : une ligne JSON par morceau
/// ({"message":{"role":"assistant","content":"..."},"done":false}). Chaque ligne complète donne
/// son contenu comme jeton, que OllamaChat dépile avec TryDequeueToken pendant la requête.
/// Les octets d'une ligne coupée entre deux paquets sont gardés jusqu'à la fin de ligne.
/// </summary>
public class OllamaStreamingHandler : DownloadHandlerScript
{
    [System.Serializable]
    private class ChatChunk
    {
        public ChunkMessage message;
        public bool done;
    }

    [System.Serializable]
    private class ChunkMessage
    {
        public string role;
        public string content;
    }

    private readonly Queue<string> _tokens = new Queue<string>();
    private readonly List<byte> _ligne = new List<byte>();
    private readonly object _lock = new object();

    public OllamaStreamingHandler() : base(new byte[4096]) { }

    public bool HasPendingTokens { get { lock (_lock) return _tokens.Count > 0; } }

    public bool TryDequeueToken(out string token)
    {
        lock (_lock)
        {
            if (_tokens.Count > 0) { token = _tokens.Dequeue(); return true; }
        }
        token = null;
        return false;
    }

    protected override bool ReceiveData(byte[] data, int dataLength)
    {
        if (data == null || dataLength <= 0) return false;
        for (int i = 0; i < dataLength; i++)
        {
            if (data[i] == (byte)'\n') { TraiterLigne(); continue; }
            _ligne.Add(data[i]);
        }
        return true;
    }

    protected override void CompleteContent()
    {
        // Une dernière ligne sans retour à la ligne final.
        TraiterLigne();
    }

    private void TraiterLigne()
    {
        if (_ligne.Count == 0) return;
        string json = Encoding.UTF8.GetString(_ligne.ToArray()).Trim();
        _ligne.Clear();
        if (json.Length == 0) return;
        ChatChunk chunk;
        try { chunk = JsonUtility.FromJson<ChatChunk>(json); }
        catch (System.ArgumentException) { Debug.LogWarning("[OllamaStreamingHandler] Ligne illisible : " + json); return; }
        string contenu = chunk?.message?.content;
        if (string.IsNullOrEmpty(contenu)) return;
        lock (_lock) _tokens.Enqueue(contenu);
    }
}
