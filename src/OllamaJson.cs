using System;
using System.Collections.Generic;

// === Requêtes et réponses JSON de /api/generate, et fichier d'historique ===
[Serializable]
public class OllamaGenerateRequest
{
    public string model;
    public string prompt;
    public bool stream;
}

[Serializable]
public class OllamaGenerateResponse
{
    public string response;
}

/// <summary>Contenu de Logs/history_{model}.json.</summary>
[Serializable]
public class OllamaHistoryWrapper
{
    public List<OllamaMessage> messages = new List<OllamaMessage>();
}
