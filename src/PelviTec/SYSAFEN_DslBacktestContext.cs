using System;

namespace PelviTec
{
    /// <summary>
    /// Holds context values of a backtest run.
    /// </summary>
    /// <param name="BacktestStartDate">Date at which the backtest begins.</param>
    /// <param name="BacktestEndDate">Date at which the backtest ends.</param>
    public sealed record SYSAFEN_DslBacktestContext(DateOnly BacktestStartDate, DateOnly BacktestEndDate);
}
