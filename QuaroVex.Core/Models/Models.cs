using System.Collections.Generic;

namespace QuaroVex.Core.Models
{
    /// <summary>
    /// Update.json: the newest QuaroVex setup and how to run it.
    /// </summary>
    public class Config
    {
        public string Version { get; set; }
        public string FileName { get; set; }
        public string UrlLocation { get; set; }
        public string Arguments { get; set; }
    }

    /// <summary>
    /// A program this computer updated, stored in LiteDB for the Home page's recent updates.
    /// </summary>
    public class UpdatedProgram
    {
        public UpdatedProgram()
        {
        }

        public UpdatedProgram(string name)
        {
            Name = name;
        }

        public int Id { get; set; }
        public string Name { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The Id of a program the user turned off, stored in LiteDB so it is not turned on again.
    /// </summary>
    public class IgnorableId
    {
        public IgnorableId()
        {
        }

        public IgnorableId(int id)
        {
            Id = id;
        }

        public int Id { get; set; }
    }

    /// <summary>
    /// The web service's answer; also the content of the UI's dialogs (Msg, and a link from Url
    /// and UrlText).
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Msg { get; set; }
        public string Url { get; set; }
        public string UrlText { get; set; }
        public User User { get; set; }
        public List<Program> Programs { get; set; }
    }

    public class Subscription
    {
        public User User { get; set; }
    }

    /// <summary>
    /// How many updates a user has had of one program.
    /// </summary>
    public class UpdateInformation
    {
        public string Name { get; set; }
        public int Counter { get; set; }
    }

    public class CommandArguments
    {
        public bool Tray { get; set; }
    }
}
