using UnityEngine;
using TMPro;

/// <summary>
/// Panneau de paramètres dynamique.
/// Détecte CPU et GPU et présente un menu déroulant unique pour choisir le matériel
/// utilisé pour l'inférence IA. La préférence est persistée dans PlayerPrefs.
/// </summary>
public class SettingsManager : MonoBehaviour
{
    [Header("UI References")]
    public TMP_Dropdown hardwareDropdown;

    /// <summary>
    /// The stored value is the dropdown index, so the option order in PopulateDropdown must stay
    /// CPU first and GPU second.
    /// </summary>
    private const string HardwarePrefKey = "OllamaHardwarePreference"; // 0 = CPU, 1 = GPU

    void Start()
    {
        PopulateDropdown();
        LoadPreference();
        // The listener is added after the saved value is applied, so loading does not write the
        // preference back or log a change.
        hardwareDropdown.onValueChanged.AddListener(OnHardwareChanged);
    }

    private void PopulateDropdown()
    {
        hardwareDropdown.ClearOptions();

        var options = new System.Collections.Generic.List<string>();

        string cpuName = SystemInfo.processorType;
        options.Add("CPU: " + cpuName);

        string gpuName = SystemInfo.graphicsDeviceName;
        options.Add("GPU: " + gpuName);

        hardwareDropdown.AddOptions(options);
    }

    private void LoadPreference()
    {
        // Without a saved value the GPU entry, index 1, is selected.
        int saved = PlayerPrefs.GetInt(HardwarePrefKey, 1); // défaut GPU
        hardwareDropdown.value = saved;
    }

    private void OnHardwareChanged(int index)
    {
        PlayerPrefs.SetInt(HardwarePrefKey, index);
        PlayerPrefs.Save();

        Debug.Log($"[SettingsManager] Préférence matérielle changée : {(index == 0 ? "CPU" : "GPU")}");
    }

    /// <summary>
    /// Retourne la préférence matérielle sauvegardée.
    /// </summary>
    public static int GetHardwarePreference()
    {
        // Readable without an instance, and uses the same default of 1, meaning GPU, as
        // LoadPreference.
        return PlayerPrefs.GetInt(HardwarePrefKey, 1);
    }
}
