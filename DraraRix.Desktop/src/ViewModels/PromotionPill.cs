/*
 * Defines one immutable pill entry holding an id, a label, a count and two flags.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

using DraraRix.Client;
using DraraRix.Desktop.Services;

namespace DraraRix.Desktop.ViewModels;

/// <summary>
/// Record equality compares all five fields, so changing any field means creating a new instance,
/// for example with a with-expression.
/// </summary>
public sealed record PromotionPill(string Id, string Label, int Count, bool Done, bool Active);
