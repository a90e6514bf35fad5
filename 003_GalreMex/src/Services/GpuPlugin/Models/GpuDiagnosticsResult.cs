namespace GalreMex.Services.GpuPlugin.Models;

/// <summary>GPU 配置・診断の表示向け結果。</summary>
public record GpuDiagnosticsResult(
    GpuDiagnosticsStatus Status,
    string? GpuName,
    long? VramTotalMb,
    string? DriverVersion,
    string? ErrorMessage);
