/*
 * Logs, once per process, the names of loaded assemblies containing "BombRush", then the
 * networking-related type names found in the first assembly whose name contains "BombRushMP".
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public class ACNDebugTracer
{
    private const string LOG = "[ACN-TRACE]";
    private static bool hooked = false;

    public static void Init()
    {
        // Repeat calls return at once because the flag is set before any work.
        if (hooked) return;
        hooked = true;

        Debug.Log($"{LOG} Initializing networking tracer...");

        // --- PRINT ALL ASSEMBLIES (find the real networking one) ---
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var a in assemblies) {
            if (a.GetName().Name.Contains("BombRush"))
                Debug.Log($"[ASM] {a.GetName().Name}");
        }

        // --- REFLECTION SEARCH ---
        var asm = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name.Contains("BombRushMP"));

        if (asm == null)
        {
            Debug.Log($"{LOG} BombRushMP NOT FOUND");
            return;
        }

        Debug.Log($"{LOG} BombRushMP Assembly FOUND");

        foreach (var t in asm.GetTypes())
        {
            // Only type names containing one of these four substrings are logged.
            if (t.Name.Contains("Network") || t.Name.Contains("Client") || t.Name.Contains("Message") || t.Name.Contains("Lobby"))
            {
                Debug.Log($"[NET TYPE] {t.FullName}");
            }
        }
    }
}
