// Stand-in for Valheim's SystemResourceManager: counts the loading screens in progress.
public static class SystemResourceManager
{
    public static int LoadingScreens { get; private set; }

    public static void PushIsInLoadingScreen() { LoadingScreens++; }

    public static void PopIsInLoadingScreen()
    {
        if (LoadingScreens > 0) LoadingScreens--;
    }
}
