/*
 * Lists the interface languages. Their numeric values index every Strings translation array.
 */
namespace Simul.Core;
public enum UiLanguage{SimplifiedChinese=0,TraditionalChinese=1,English=2}
