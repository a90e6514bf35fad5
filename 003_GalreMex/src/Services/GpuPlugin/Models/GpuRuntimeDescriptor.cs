/*
 * Immutable record describing a GPU runtime plugin's kind, name, version, DLL and directory.
 */
using GalreMex.Infrastructure.GpuPlugin;

namespace GalreMex.Services.GpuPlugin.Models;

public sealed record GpuRuntimeDescriptor(
    RuntimeKind Kind,
    string PluginName,
    string ExpectedVersion,
    string RequiredDll,
    string DirectoryName
);
