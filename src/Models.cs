using System.Collections.Generic;

namespace Ixvonor.Launcher;

// One side-by-side comparison image for the gallery's before/after slider. Scene is the
// plain-English name ("Midday · Spring"), Before/After are the two captured frames.
public record PreviewPair(string Scene, FileSpec Before, FileSpec After);

// One toggleable shader preset. Profiles holds the preset's setting choices, grouped by
// tier. File is the shader package the preset belongs to, and Previews are optional
// before/after images for the gallery.
public record ShaderSpec(
    string Id,
    string Name,
    string Description,
    string Tier,
    FileSpec File,
    Dictionary<string, Dictionary<string, string>> Profiles,
    PreviewPair[]? Previews = null);
