namespace CalleLio.Client.Wpf;

/// <summary>What the assist adapter may do with the controls it finds.</summary>
public enum AssistCoverage { Interactive, Observable }

/// <summary>How direct commands find their target control.</summary>
public enum AssistTargeting { Element, Window }

/// <summary>How an opt-in key command is delivered.</summary>
public enum KeyDelivery { BoundCommandsThenRoutedEvent }
