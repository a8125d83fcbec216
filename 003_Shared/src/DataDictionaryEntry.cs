namespace Shared
{
    /// <summary>
    /// One key / value pair of extra license info.
    /// </summary>
    public class DataDictionaryEntry
    {
        public DataDictionaryEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}
