namespace WCracha.Services;

/// <summary>Como o cartão é girado na página da impressora (mesma ordem do combo de orientação).</summary>
public enum CardOrientation { Portrait, LandscapeCw, LandscapeCcw, Portrait180 }
