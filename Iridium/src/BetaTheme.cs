namespace Iridium {
  /// <summary>
  /// The theme of beta builds; it keeps every default of Theme.
  /// </summary>
  public class BetaTheme : Theme {
    public BetaTheme(){
    }
  }

  /// <summary>
  /// How the client reaches the internet; Theme stores its default by name.
  /// </summary>
  public enum DirectInternetDialer {
    Direct
  }
}
