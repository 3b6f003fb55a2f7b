/*
 * Defines enums for pick modes and interface language choices, including an automatic language
 * option.
 */
namespace MistPractice {
    public enum PickMode { Native, Fixed, Count }
    public enum InterfaceLanguage { Auto, English, SimplifiedChinese }
}
