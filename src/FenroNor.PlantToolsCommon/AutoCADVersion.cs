namespace FenroNor.PlantToolsCommon
{
    /// <summary>
    /// An AutoCAD (Plant 3D) release; the value is its internal version, major * 10 + minor (R25.0 is 250).
    /// </summary>
    public enum AutoCADVersion
    {
        Unknown = 0,
        AutoCAD2020 = 231,
        AutoCAD2021 = 240,
        AutoCAD2022 = 241,
        AutoCAD2023 = 242,
        AutoCAD2024 = 243,
        AutoCAD2025 = 250,
        AutoCAD2026 = 251,
        AutoCAD2027 = 260
    }
}
