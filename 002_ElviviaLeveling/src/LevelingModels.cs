using System.Collections.Generic;

namespace Elvivia.Leveling
{
    /// <summary>
    /// A leveling guide: its title, the ten acts with their steps, and the saved regex searches.
    /// </summary>
    internal sealed class CampaignDocument
    {
        public string Title { get; set; } = "";
        public List<CampaignAct> Acts { get; set; } = new List<CampaignAct>();
        public List<RegexSearch> Searches { get; set; } = new List<RegexSearch>();
    }

    internal sealed class CampaignAct
    {
        public int Number { get; set; }
        public string Title { get; set; } = "";
        public List<CampaignStep> Steps { get; set; } = new List<CampaignStep>();
    }

    /// <summary>
    /// One route step: its id, title, area name, the area ids that mark arrival, detail text, and
    /// whether it may be skipped.
    /// </summary>
    internal sealed class CampaignStep
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Area { get; set; } = "";
        public List<string> AreaIds { get; set; } = new List<string>();
        public string Detail { get; set; } = "";
        public bool Optional { get; set; }
    }

    internal sealed class RegexSearch
    {
        public string Name { get; set; } = "";
        public string Pattern { get; set; } = "";
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// The overlay's saved settings; LevelingController validates them before use and persists
    /// them with the progress.
    /// </summary>
    internal sealed class LevelingSettings
    {
        public bool TabOverlayEnabled { get; set; } = true;
        public bool VendorMiddleEnabled { get; set; } = true;
        public bool FollowArea { get; set; } = true;
        public double? TabOverlayX { get; set; }
        public double? TabOverlayY { get; set; }
        public double BackgroundOpacity { get; set; } = 0.88;
        public double FontSize { get; set; } = 15;
        public double WindowLeft { get; set; } = 40;
        public double WindowTop { get; set; } = 80;
        public double WindowWidth { get; set; } = 460;
        public double WindowHeight { get; set; } = 720;
        public List<string> ImagePaths { get; set; } = new List<string>();
        public bool RouteLeagueStart { get; set; } = true;
        public bool RouteLibrary { get; set; } = true;
        public string RouteBandit { get; set; } = "kill";
    }

    /// <summary>
    /// Raised once per visit when the current step's area is entered.
    /// </summary>
    internal sealed class ArrivalNotice
    {
        public string AreaId { get; set; } = "";
        public string AreaName { get; set; } = "";
        public string StepId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    /// <summary>
    /// What a read of the state file found: nothing usable, a new record, the same record again,
    /// or a record that is the current one for the game.
    /// </summary>
    internal enum AreaReadKind { Invalid, New, Same, Current }
}
