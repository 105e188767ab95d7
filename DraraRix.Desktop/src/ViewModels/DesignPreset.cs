using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Client.Http;
using DraraRix.Desktop.Support;

namespace DraraRix.Desktop.ViewModels;

/// <summary>A card-designer preset row — key, name, description, primary value, and
/// whether the card is landscape.</summary>
public sealed record DesignPreset(string Key, string Name, string Description, string Primary, bool Landscape);
