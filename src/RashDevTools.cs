using UnityEngine;
public static class RashDevTools
{
    public static bool PerformanceInfo;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Reset() { AutoPolice = true; PerformanceInfo = false; simulationStep = 1; }
    public static bool AutoPolice = true;
    static int simulationStep = 1;
    static readonly float[] simulationMultipliers = { 1f, 1.1f, 1.15f, 1.25f };
    static readonly string[] simulationLabels = { "100%", "110%", "115%", "125%" };
    public static float SimulationMultiplier => simulationMultipliers[simulationStep];
    public static string SimulationLabel => simulationLabels[simulationStep];
    public static void CycleSimulationSpeed() => simulationStep = (simulationStep + 1) % simulationMultipliers.Length;
    /// <summary>
    /// Any step other than 100% reads as fast; setting it true jumps to 125%.
    /// </summary>
    public static bool FastSimulation { get => simulationStep != 0; set => simulationStep = value ? 3 : 0; }
}
