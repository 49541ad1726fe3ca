namespace com.CydaLix.Taskbar.Image
{
    /// <summary>
    /// Callback for an Error.
    /// </summary>
    public delegate void SwivelErrorEventHandler(object sender, SwivelErrorEventArgs e);
}
