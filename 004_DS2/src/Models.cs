using System.Collections.Generic;

// An engine offered for a model.
internal class EngMap {
    public string key;
    public string name;
}

// Everything the tool knows about a model the user has picked by name.
internal class ModelInfo {
    public string code;
    public string make;
    public string model;
    public string body;
    public string years;
    /// <summary>
    /// Starts empty, so a model without engine data lists none.
    /// </summary>
    public List<EngMap> engines = new List<EngMap>();
}
