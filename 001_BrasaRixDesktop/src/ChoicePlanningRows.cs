namespace BrasaRix.Desktop;

/// <summary>An attribute row of a stated-preference design: levels separated by ';', a prior coefficient for the design.</summary>
internal sealed class ChoiceDesignAttribute { public string Name { get; set; } = ""; public string Unit { get; set; } = ""; public double Scale { get; set; } = 1; public string Direction { get; set; } = "negative"; public string Levels { get; set; } = ""; public double Prior { get; set; } }

/// <summary>An alternative row of a starting model: minutes, attraction (destinations only), constant and availability.</summary>
internal sealed class ChoiceStartingAlternative { public string Code { get; set; } = ""; public double TimeMinutes { get; set; } public double Attraction { get; set; } = 1; public double Constant { get; set; } public bool Available { get; set; } = true; }

/// <summary>A reviewed-preference questionnaire question of the template, with its editable prompt.</summary>
internal sealed class ChoiceRpQuestion { public string Code { get; set; } = ""; public string Prompt { get; set; } = ""; public bool Enabled { get; set; } = true; }
