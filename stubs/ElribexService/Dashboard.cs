/*
 * The stand-in service's dashboards (part of the stand-in, not of the product): agent dashboards
 * list their agents and the regular dashboards linked to them, regular dashboards list figures.
 * Every tenant sees the same list.
 */
namespace ElribexService;

public sealed record Dashboard(int Id, string Kind, string Name, string[][] Rows, int[] Linked)
{
    public static IReadOnlyList<Dashboard> All { get; } =
    [
        new(1, "agent", "Support desk", [["Ada", "Available"], ["Ben", "Busy"], ["Chloe", "Available"], ["Dev", "Away"]], [11, 12]),
        new(2, "agent", "Sales desk", [["Eva", "Busy"], ["Finn", "Available"], ["Gia", "Busy"]], [12, 13]),
        new(11, "regular", "Call volume", [["Calls today", "412"], ["Calls waiting", "7"], ["Abandoned", "12"]], []),
        new(12, "regular", "Service levels", [["Answered within 20 s", "86 %"], ["Average wait", "0:42"]], []),
        new(13, "regular", "Pipeline", [["Open deals", "58"], ["Won this month", "14"], ["Lost this month", "5"]], [])
    ];

    public static Dashboard? Find(int id, string kind) => All.FirstOrDefault(dashboard => dashboard.Id == id && dashboard.Kind == kind);
}
