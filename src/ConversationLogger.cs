/*
 * Keeps one plain-text conversation log in a Logs folder under the persistent data path, held in
 * static state shared by every caller. SetLogFile must run first. Until it sets the path, Log does
 * nothing and GetAllLogs and Clear return early. Log filters each message, adds a sender prefix
 * and appends one line. It remembers the last sender, message and time it wrote so that an
 * identical repeat within one second is dropped. SetLogFile and Clear both reset that memory.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public static class ConversationLogger
{
    /// <summary>
    /// Stays null until SetLogFile runs, and every public method checks it first.
    /// </summary>
    private static string logPath = null;
    private static string lastMessage = "";
    private static string lastSender = "";
    private static DateTime lastLogTime = DateTime.MinValue;

    /// <summary>
    /// D�finit le nom du fichier de log (dans Application.persistentDataPath/Logs/)
    /// </summary>
    public static void SetLogFile(string fileName)
    {
        string logDir = Path.Combine(Application.persistentDataPath, "Logs");
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }

        // Only the last path segment is kept, so "a/b.txt" is written as "b.txt" inside the Logs
        // folder.
        fileName = Path.GetFileName(fileName);
        logPath = Path.Combine(logDir, fileName);

        // An existing file is kept and appended to; only a newly created file gets the header.
        if (!File.Exists(logPath))
        {
            try
            {
                File.WriteAllText(logPath, $"=== Nouvelle conversation ===\nDate : {DateTime.Now}\n\n");
            }
            catch (Exception e)
            {
                Debug.LogError("[ConversationLogger] Erreur creation log : " + e.Message);
            }
        }

        lastMessage = "";
        lastSender = "";
        lastLogTime = DateTime.MinValue;

        Debug.Log("[ConversationLogger] Fichier log defini : " + logPath);
    }

    /// <summary>
    /// Logue un message avec anti-doublon temporel
    /// </summary>
    public static void Log(string sender, string message)
    {
        if (string.IsNullOrEmpty(logPath))
        {
            return;
        }

        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        // Messages whose sender is exactly "System" are never written.
        if (sender == "System")
        {
            return;
        }

        // Strips every bracketed span, so "[rire] Bonjour [x]" becomes "Bonjour". A message made
        // only of brackets is left empty and is dropped by the next check.
        message = Regex.Replace(message, @"\[[^\]]*\]", "").Trim();

        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        DateTime now = DateTime.Now;

        // Anti-doublon : m�me sender + m�me message + d�lai < 1s
        if (sender == lastSender && message == lastMessage)
        {
            // If "MJ"/"Bonjour" is written at time t, the same pair at t+0.4s is skipped and at
            // t+1.2s is written again.
            if ((now - lastLogTime).TotalSeconds < 1)
            {
                return;
            }
        }

        // Ignorer les fragments courts du MJ
        if (sender == "MJ" && message.Length <= 1)
        {
            return;
        }

        try
        {
            // Any sender other than "MJ" is written as a player line.
            string prefix = (sender == "MJ") ? "[MJ] " : "[Joueur] ";
            File.AppendAllText(logPath, prefix + message + "\n");

            // The memory is updated only after a successful append, so a failed write does not
            // block the next identical attempt.
            lastSender = sender;
            lastMessage = message;
            lastLogTime = now;
        }
        catch (Exception e)
        {
            Debug.LogError("[ConversationLogger] Erreur ecriture log : " + e.Message);
        }
    }

    /// <summary>
    /// Lecture du log pour debug/export
    /// </summary>
    public static string GetAllLogs()
    {
        if (string.IsNullOrEmpty(logPath))
        {
            return "";
        }

        if (!File.Exists(logPath))
        {
            return "";
        }

        return File.ReadAllText(logPath);
    }

    /// <summary>
    /// Efface le fichier log courant (utile pour nouveau chat)
    /// </summary>
    public static void Clear()
    {
        if (string.IsNullOrEmpty(logPath))
        {
            return;
        }

        // After deletion, the next Log call recreates the file through AppendAllText, without the
        // header that only SetLogFile writes.
        if (File.Exists(logPath))
        {
            File.Delete(logPath);
        }

        lastMessage = "";
        lastSender = "";
        lastLogTime = DateTime.MinValue;
    }
}
