/*
 * Maps short element type codes to Russian display labels. GetShortNameType gives abbreviated
 * forms and GetFullNameType gives full forms. The text argument is used only for the "FR" and "FQ"
 * codes, where it is appended to the label, in quotes for "FQ". Any other code, including null,
 * falls to a generic label.
 */
namespace garmenia
{
    static class Element
    {
        #region Shell

        // ReSharper disable once UnusedMember.Local
        // ReSharper disable UnusedParameter.Local
        public static string GetShortNameType(string type, string text)
        {
            // Matching is exact and case-sensitive, so "i" or " I" gets the default label.
            switch (type)
            {
                case "I":
                    return "вх.";
                case "O":
                    return "исх.";
                case "W":
                    return "вн.";
                case "FR":
                    return "дело " + text;
                case "FP":
                    return "личный реестр";
                case "FA":
                    return "архивное Дело";
                case "FQ":
                    return "входная очередь '" + text + "'";
                case "FW":
                    return "рабочий реестр";
                case "FS":
                    return "Дела-Подборки";
                case "FM":
                    return "корневая папка";
                default:
                    return "элемент";
            }
        }

        /// <summary>
        /// Takes the same codes as GetShortNameType. A code added to one switch needs a matching
        /// case in the other, or its short and full labels will diverge.
        /// </summary>
        public static string GetFullNameType(string type, string text)
        {
            switch (type)
            {
                case "I":
                    return "входящий";
                case "O":
                    return "исходящий";
                case "W":
                    return "внутренний";
                case "FR":
                     return "Дело-подборка " + text;
                case "FP":
                    return "Личный реестр";
                case "FA":
                    return "Архивное дело";
                case "FQ":
                    return "Входная очередь '" + text + "'";
                case "FW":
                    return "Рабочий реестр";
                case "FS":
                    return "Папка 'Дела-подборки'";
                case "FM":
                    return "Корневая папка";
                default:
                    return "Элемент хранения";
            }
        }
        // ReSharper restore UnusedParameter.Local
        #endregion
    }
}
