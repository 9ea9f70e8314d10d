using System.Reflection;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.UI.Main.Controls;

/// <summary>
/// Helper to remove all <see cref="RoutedEventHandler"/>s from a specific <see cref="UIElement"/>.
/// This is useful e.g. when using code-behind and XAML.
/// </summary>
public static class ElementEx
{
	/// <summary>
	/// Removes all <see cref="RoutedEventHandler"/>s from the given <paramref name="element"/>.
	/// </summary>
	public static void RemoveRoutedEventHandlers(this UIElement element, RoutedEvent routedEvent)
	{
		// Reads a non-public WPF property by reflection; if it is absent, the store is null and
		// nothing is removed.
		object eventHandlersStore = typeof(UIElement).GetProperty("EventHandlersStore", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(element, null);
		RoutedEventHandlerInfo[] array = eventHandlersStore?.GetType().GetMethod("GetRoutedEventHandlers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(eventHandlersStore, new object[1]
		{
			routedEvent
		}) as RoutedEventHandlerInfo[];
		// No handlers registered for this event, or reflection found nothing.
		if (array == null)
		{
			return;
		}
		// The handler array is a snapshot, so removing entries while looping over it is allowed.
		foreach (RoutedEventHandlerInfo routedEventHandlerInfo in array)
		{
			element.RemoveHandler(routedEvent, routedEventHandlerInfo.Handler);
		}
	}
}
