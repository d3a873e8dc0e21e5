namespace Caldelia.Core.Market;

/// <summary>One OHLC bar. OpenTime is of kind Utc.</summary>
public sealed record Candle(DateTime OpenTime, double Open, double High, double Low, double Close);
