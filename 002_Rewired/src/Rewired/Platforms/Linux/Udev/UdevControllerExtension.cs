namespace Rewired.Platforms.Linux.Udev
{
    /// <summary>
    /// The extension every native Linux controller carries: the udev device it was found as.
    /// </summary>
    internal sealed class UdevControllerExtension : Controller.Extension
    {
        private readonly HidControllerBase _owner;

        public UdevControllerExtension(HidControllerBase owner)
        {
            _owner = owner;
        }
    }
}
