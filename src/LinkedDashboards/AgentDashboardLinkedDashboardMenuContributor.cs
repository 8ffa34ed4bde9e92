/*
 * Turns a linked-dashboard snapshot into WPF menu entries. The builder produces a model from the
 * snapshot, and this class appends that model's entries to the menu after a separator. The entries
 * go in either as one direct item or as a submenu under a root header. Each entry's click awaits
 * the supplied callback with that entry's dashboard id.
 */
using System.Windows.Controls;

namespace AgentDashboard.LinkedDashboards;

/// <summary>
/// Projects the linked-dashboard menu model into WPF menu entries.
/// </summary>
public sealed class AgentDashboardLinkedDashboardMenuContributor
{
    private readonly AgentDashboardLinkedDashboardMenuBuilder _menuBuilder;

    public AgentDashboardLinkedDashboardMenuContributor(AgentDashboardLinkedDashboardMenuBuilder menuBuilder)
    {
        _menuBuilder = menuBuilder;
    }

    public void AddMenuItems(
        ItemsControl menu,
        AgentDashboardLinkedDashboardSnapshot snapshot,
        Func<int, Task> onDashboardSelectedAsync)
    {
        var model = _menuBuilder.Build(snapshot);
        // An empty model adds nothing at all, not even the separator.
        if (!model.HasEntries)
        {
            return;
        }

        menu.Items.Add(new Separator());

        // When there are entries but no root header text, only the first item is placed straight
        // in the menu and no submenu is created.
        if (model.IsDirectAction)
        {
            menu.Items.Add(CreateMenuItem(model.Items[0], onDashboardSelectedAsync));
            return;
        }

        var rootItem = new MenuItem { Header = model.RootHeaderText };
        foreach (var item in model.Items)
        {
            rootItem.Items.Add(CreateMenuItem(item, onDashboardSelectedAsync));
        }

        menu.Items.Add(rootItem);
    }

    private static MenuItem CreateMenuItem(
        AgentDashboardLinkedDashboardMenuItem item,
        Func<int, Task> onDashboardSelectedAsync)
    {
        var menuItem = new MenuItem { Header = item.HeaderText };
        menuItem.Click += async (_, _) => await onDashboardSelectedAsync(item.DashboardId);
        return menuItem;
    }
}
