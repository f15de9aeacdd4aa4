/*
 * Two theme subclasses that each add a NameLong field and nothing else.
 */
namespace Iridium {
  public class ProBetaTheme : BetaTheme {
    public string NameLong = "Iridium";

    public ProBetaTheme(){
    }
  }
  
  public class ProTheme : Theme {
    public string NameLong = "Iridium";

    public ProTheme(){
    }
  }
}
