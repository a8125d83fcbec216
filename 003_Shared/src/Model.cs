using System;
using System.ComponentModel;

namespace Shared
{
    /// <summary>
    /// Base of the observable data classes. The change event is not serialized, so objects that
    /// travel through BinaryFormatter (such as TestResultInfo) carry no subscribers with them.
    /// </summary>
    [Serializable]
    public class Model : INotifyPropertyChanged
    {
        /// <summary>
        /// Colors handed out by GetColor, as names that ColorConverter can parse.
        /// </summary>
        private static readonly string[] _colors =
        {
            "Red", "Blue", "Green", "Orange", "Purple", "Cyan", "Magenta", "Gold", "Brown", "DeepPink",
            "Lime", "Navy", "Teal", "Olive", "Maroon", "Coral", "SlateBlue", "Chocolate", "DarkGreen", "Crimson"
        };

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property.
        /// </summary>
        /// <param name="propertyName">name of the property that changed</param>
        public void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Color name for a touch or trace index. The 20 colors repeat for higher indexes.
        /// </summary>
        /// <param name="index">touch or trace index</param>
        /// <returns>a color name, for example "Red" for index 0</returns>
        public static string GetColor(int index)
        {
            return _colors[Math.Abs(index % _colors.Length)];
        }
    }
}
