namespace ZalriTra.Caldavio
{
    /// <summary>
    /// 数量(decimal)の比較に用いる定数
    /// </summary>
    internal static class DecimalExtended
    {
        internal const decimal Zero = decimal.Zero;
    }
}
