/*
 * Holds one atlas map marker: position, dimension, author, audience, edit permission and recipient
 * names.
 */
using System.Text.Json;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Animation;

namespace Ixvonor.Launcher;

public record AtlasMarker(int Id, string Name, string Description, string Dimension, int X, int Y, int Z,
    string Author, string Audience, bool Editable, string[] Recipients);
