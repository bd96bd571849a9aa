/*
 * Groups graphics options, profile, priority, shader, acceleration and per-key mod flags into one
 * record.
 */
using System.Collections.Generic;

namespace Ixvonor.Launcher;

public record TuningPreset(
    GraphicsOptions Graphics,
    string BaseProfile,
    string Priority,
    Dictionary<string, bool> Mods,
    string Shader,
    bool Acceleration
);
