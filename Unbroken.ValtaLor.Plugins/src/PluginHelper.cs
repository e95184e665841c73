/*
 * Static settable slots that hold host services for the whole process. Each one is null until
 * something assigns it, and there is no locking around them.
 */
using System;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Plugins.RetroAchievements;

namespace Unbroken.ValtaLor.Plugins;

public static class PluginHelper
{
    public static IDataManager DataManager { get; set; }

    public static IStateManager StateManager { get; set; }

    public static IBigBoxMainViewModel BigBoxMainViewModel { get; set; }

    public static IValtaLorMainViewModel ValtaLorMainViewModel { get; set; }

    [Obsolete("Request Services.Achievements.IAchievementManager through constructor injection for provider-neutral achievement data.")]
#pragma warning disable CS0618
    public static IRetroAchievementsApi RetroAchievementsApi { get; set; }
#pragma warning restore CS0618
}
