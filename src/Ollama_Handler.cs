/*
 * Wraps the ollama command-line tool in async calls. One method returns each non-empty line of
 * "ollama list", and another runs a prompt against a model and returns its trimmed output. Both
 * start a hidden process, read stdout and stderr together as UTF-8, and log any stderr text as a
 * warning. They turn exceptions into log entries and return an empty list or null. The arguments
 * for run go through QuoteArgument, so a prompt with spaces, quotes or backslashes reaches the
 * tool as a single argument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Process = System.Diagnostics.Process;

public class Ollama_Handler : MonoBehaviour
{
    [Header("Chemin de l'exécutable Ollama")]
    public string ollamaExecutable = "ollama";

    /// <summary>
    /// Récupère la liste brute des modèles (sortie de "ollama list"), ligne par ligne
    /// </summary>
    public async Task<List<string>> GetCustomModelsAsync()
    {
        List<string> models = new List<string>();

        try
        {
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = ollamaExecutable,
                Arguments = "list",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            using (Process process = Process.Start(psi))
            {
                // Both streams are read at once, so a child filling stderr never blocks on it.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                string error = await process.StandardError.ReadToEndAsync();
                string output = await outputTask;
                // Both streams have reached end of file by now, so this only waits for the process
                // to finish exiting.
                process.WaitForExit();

                // stderr text is logged but does not discard the output.
                if (!string.IsNullOrEmpty(error))
                    Debug.LogWarning("Ollama list error: " + error);

                string[] lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Every line is kept, including any header row the tool prints first.
                models.AddRange(lines);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Ollama_Handler GetCustomModelsAsync Error: " + e.Message);
        }

        return models;
    }

    /// <summary>
    /// Envoie un prompt � un mod�le et renvoie la r�ponse texte
    /// </summary>
    public async Task<string> SendMessageToModel(string modelName, string prompt)
    {
        if (string.IsNullOrEmpty(modelName))
        {
            Debug.LogError("Ollama_Handler : modèle non défini");
            return null;
        }

        try
        {
            // Each value is quoted separately, so the prompt arrives as one argument whatever it
            // contains.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = ollamaExecutable,
                Arguments = $"run {QuoteArgument(modelName)} {QuoteArgument(prompt)}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };

            using (Process process = Process.Start(psi))
            {
                // Both streams are read at once, so a child filling stderr never blocks on it.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                string error = await process.StandardError.ReadToEndAsync();
                string output = await outputTask;
                process.WaitForExit();

                if (!string.IsNullOrEmpty(error))
                    Debug.LogWarning("Ollama error: " + error);

                // null means failure, while an empty string means the model returned nothing.
                return output.Trim();
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Ollama_Handler SendMessageToModel Error: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Entoure un argument de guillemets en échappant les guillemets et antislashs internes
    /// </summary>
    private static string QuoteArgument(string value)
    {
        // A null value becomes an empty quoted argument "".
        if (value == null) value = "";
        var sb = new System.Text.StringBuilder("\"");
        // Backslashes are counted instead of copied, because their meaning under the Windows
        // command-line parsing rules depends on what follows them.
        int backslashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }
            if (ch == '"')
            {
                // Before a quote, each backslash is doubled and one more escapes the quote, so
                // a\"b becomes a\\\"b.
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
            }
            else
            {
                // Backslashes not followed by a quote are literal and copied as they are, so
                // C:\dir stays C:\dir.
                sb.Append('\\', backslashes);
                sb.Append(ch);
            }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they don't escape the closing quote, so dir\ becomes
        // "dir\\".
        sb.Append('\\', backslashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
