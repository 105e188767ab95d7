/*
 * Bundles a read-only list of diary items under one section label, with a separate text value for
 * the count.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using DraraRix.Client;
using DraraRix.Desktop.Services;
using DraraRix.Desktop.Views;
using Microsoft.Win32;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Record equality compares Items by list reference, not by the items it holds.
/// </summary>
public sealed record DiaryGroup(
    string Section,
    string CountText,
    IReadOnlyList<DiaryItem> Items);
