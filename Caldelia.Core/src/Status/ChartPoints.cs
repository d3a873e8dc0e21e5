namespace Caldelia.Core.Status;

/// <summary>Chart points for the dashboard; Time is in Unix seconds.</summary>
public sealed record CandlePoint(long Time, double Open, double High, double Low, double Close);

public sealed record LinePoint(long Time, double Value);

public sealed record MarkerPoint(long Time, string Position, string Shape, string Text);
