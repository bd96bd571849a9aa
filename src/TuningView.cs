using System.Windows.Controls;

namespace Ixvonor.Launcher;

// PLACEHOLDER: replaced by the real screen.
public sealed class TuningView : Grid
{
    public TuningView(BuildSpec build, Action<GamePreferences, int?> save, Action cancel, bool wizard) { }
    public void PreviewTab(int tab) { }
    public void SmokeTest() { }
}
