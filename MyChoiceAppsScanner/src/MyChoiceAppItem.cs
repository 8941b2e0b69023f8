namespace MyChoiceAppsScanner
{
    /// <summary>
    /// One fixed app of predefinition.xml.
    /// </summary>
    class MyChoiceAppItem
    {
        public int ID { get; set; }
        public string Path { get; set; }
        public bool IsValid { get; set; }
        public bool IsStored { get; set; }
        public bool IsWinStoreApp { get; set; }
    }
}
