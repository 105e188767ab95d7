using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraraRix.Desktop.Support;
using DraraRix.Desktop.ViewModels;

namespace DraraRix.Desktop.Views;

public partial class TimetableEditorView : UserControl
	{
	// Private so ordinary drag-and-drop data anywhere else can't be misread.
	private const string SlotFormat = "eb-timetable-slot";

	// A button doesn't drag until the pointer has actually gone somewhere,
	// because a stray twitch during a click would otherwise start a drag.
	private Point _press;
	/// <summary>
	/// Set on every press but cleared once a drag starts, so one press can start at most one drag.
	/// </summary>
	private TimetableSlot? _pressed;

	// Every slot button, keyed by its slot and added as each one loads.
	private readonly Dictionary<string, Button> _buttons = new();

	/// <summary>
	/// The Locale handler is attached on Loaded and detached on Unloaded so the shared L.Instance
	/// doesn't keep an unloaded view alive.
	/// </summary>
	public TimetableEditorView()
		{
		InitializeComponent();

		// Headers and group names are built in code, so they're relocalised here.
		PropertyChangedEventHandler relocalize = (_, e) =>
			{
				if (e.PropertyName == nameof(Desktop.Support.L.Locale))
					Vm?.Relocalize();
			};

		Loaded += (_, _) => L.Instance.PropertyChanged += relocalize;
		Unloaded += (_, _) => L.Instance.PropertyChanged -= relocalize;
		}

	private TimetableEditorViewModel? Vm => DataContext as TimetableEditorViewModel;

	private void Slot_Loaded(object sender, RoutedEventArgs e)
		{
		// Buttons are recycled by slot key, so a reloaded button replaces the old entry rather
		// than adding a second one.
		if (SlotOf(sender) is { } slot) _buttons[slot.SlotKey] = (Button)sender;
		}

	// Moves keyboard focus to a slot's button, if the slot has one.
	private void Focus(TimetableSlot? slot)
		{
		if (slot is not null && _buttons.TryGetValue(slot.SlotKey, out var button))
			button.Focus();
		}

	private static TimetableSlot? SlotOf(object sender)
		=> (sender as FrameworkElement)?.DataContext as TimetableSlot;

	private void Slot_Click(object sender, RoutedEventArgs e)
		{
		if (SlotOf(sender) is { } slot) Vm?.Open(slot);
		}

	/// <summary>
	/// Handled on PreviewKeyDown so the arrows, Enter and Space reach the grid logic before the
	/// button's own key handling.
	/// </summary>
	private async void Slot_KeyDown(object sender, KeyEventArgs e)
		{
		if (Vm is not { } vm || SlotOf(sender) is not { } slot) return;

		// Arrows move the focus between days as well as periods. The
		// viewmodel can't - it holds no button references - so the view does.
		switch (e.Key)
			{
			case Key.Right:
				e.Handled = true;
				// SlotAt is handed indexes past either edge; when it returns null, Focus does
				// nothing and the focus stays put.
				Focus(vm.SlotAt(slot.DayIndex + 1, slot.PeriodIndex));
				return;
			case Key.Left:
				e.Handled = true;
				Focus(vm.SlotAt(slot.DayIndex - 1, slot.PeriodIndex));
				return;
			case Key.Down:
				e.Handled = true;
				Focus(vm.SlotAt(slot.DayIndex, slot.PeriodIndex + 1));
				return;
			case Key.Up:
				e.Handled = true;
				Focus(vm.SlotAt(slot.DayIndex, slot.PeriodIndex - 1));
				return;

			// Enter or Space opens the slot and puts the focus in the
			// subject box.
			case Key.Enter or Key.Space:
				// A held key would otherwise reopen the slot and refocus the subject box on every
				// repeat.
				if (e.IsRepeat) return;
				e.Handled = true;
				vm.Open(slot);
				// Queued at Input priority so the subject box takes focus after the open has taken
				// effect.
				Dispatcher.BeginInvoke(new Func<bool>(() => SubjectBox.Focus()),
					System.Windows.Threading.DispatcherPriority.Input);
				return;

			// Delete or Backspace clears the slot.
			case Key.Delete or Key.Back when vm.Editable:
				e.Handled = true;
				// The key is captured before the await because the slot object may be replaced
				// while it's cleared.
				var position = slot.SlotKey;
				await vm.ClearSlotAsync(slot);
				// Focus goes back to the slot's button once it's cleared.
				if (_buttons.TryGetValue(position, out var cell)) cell.Focus();
				return;
			}
		}

	private async void Field_KeyDown(object sender, KeyEventArgs e)
		{
		// Only Enter in an editable timetable saves; anything else falls through to the field.
		if (e.Key != Key.Enter || Vm is not { Editable: true } vm) return;

		// With its list open, Enter picks the highlighted row; that's left
		// to the combobox.
		if (sender is ComboBox { IsDropDownOpen: true }) return;

		e.Handled = true;
		// Captured before saving, since Editing may change once the save completes.
		var position = vm.Editing?.SlotKey;
		await vm.SaveAsync();

		if (position is not null && _buttons.TryGetValue(position, out var cell)) cell.Focus();
		}

	// ------------------------------------------------------------------
	// Drag and drop.
	//
	// A filled slot starts dragging once the pointer has moved past the
	// system's drag distance; dropping it on another slot moves it there.
	// ------------------------------------------------------------------

	private void Slot_MouseDown(object sender, MouseButtonEventArgs e)
		{
		_press = e.GetPosition(this);
		_pressed = SlotOf(sender);
		}

	private void Slot_MouseMove(object sender, MouseEventArgs e)
		{
		// A press ends with the button's release, so it can't start a drag later.
		if (e.LeftButton != MouseButtonState.Pressed) _pressed = null;
		if (e.LeftButton != MouseButtonState.Pressed
			|| _pressed is not { IsFree: false } slot
			|| !ReferenceEquals(SlotOf(sender), slot)
			|| Vm is not { Editable: true })
			return;

		// The offset is measured from the press point, both in this view's coordinates.
		var at = e.GetPosition(this) - _press;
		if (Math.Abs(at.X) < SystemParameters.MinimumHorizontalDragDistance
			&& Math.Abs(at.Y) < SystemParameters.MinimumVerticalDragDistance)
			return;

		// Cleared before DoDragDrop, which blocks until the drop, so a later move can't start a
		// second drag.
		_pressed = null;
		DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(SlotFormat, slot), DragDropEffects.Move);
		}

	private static TimetableSlot? Dragged(DragEventArgs e)
		=> e.Data.GetDataPresent(SlotFormat) ? e.Data.GetData(SlotFormat) as TimetableSlot : null;

	private void Slot_DragEnter(object sender, DragEventArgs e)
		{
		// A slot dropped onto itself is never highlighted.
		if (Dragged(e) is { } moving
			&& SlotOf(sender) is { } target
			&& moving.SlotKey != target.SlotKey)
			target.DropTarget = true;
		}

	private void Slot_DragOver(object sender, DragEventArgs e)
		{
		e.Effects = Dragged(e) is not null && Vm is { Editable: true }
			? DragDropEffects.Move
			: DragDropEffects.None;
		// Marked handled so the effect set here isn't overridden by the button's default handling.
		e.Handled = true;
		}

	private void Slot_DragLeave(object sender, DragEventArgs e)
		{
		if (SlotOf(sender) is { } target) target.DropTarget = false;
		}

	private async void Slot_Drop(object sender, DragEventArgs e)
		{
		if (SlotOf(sender) is not { } target) return;
		// The highlight is cleared first, so it goes even when there's nothing to move.
		target.DropTarget = false;

		if (Dragged(e) is { } moving && Vm is { } vm)
			await vm.MoveAsync(moving, target);
		}
	}
