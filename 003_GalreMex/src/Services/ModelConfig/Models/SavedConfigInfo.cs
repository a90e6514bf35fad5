using System;

namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 保存済み設定の情報
/// </summary>
public record SavedConfigInfo(
    string Name,
    string FilePath,
    DateTime CreatedAt,
    DateTime ModifiedAt,
    string? Description);
