namespace TordaVan.ControlWindow.Content
{
    /// <summary>
    /// 子視窗共用的常數定義。
    /// </summary>
    public static class WindowConstantDefinition
    {
    }
}
