namespace HowlApp;

/// <summary>The bottom navigation's tabs (the locations sheet opens over Home).</summary>
public enum HowlTab { Home, Settings }

/// <summary>Settings pages; <c>OpenPageCommand</c> parses these names from the view.</summary>
public enum SettingsPage { Menu, Profiles, ProfileEditor, Subscription, Routing, Programs, Dns, Diagnostics, ImportOther }

/// <summary>Where a location row's check stands.</summary>
public enum RowProbe { Idle, Queued, Pending, Rechecking, Done, Error, Cancelled }

/// <summary>Phase of the locations sheet's checks, shown in its status line.</summary>
public enum MeasureStage { Idle, Loading, Lookup, Diagnostics, Measuring, Done, Stopped, TimedOut, NetworkChanged, Failed }
