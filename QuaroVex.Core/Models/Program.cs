/*
 * A catalogue program shared by the web service calls, the registry reader and the UI. Its
 * view-bound properties raise ReactiveUI change notices only when a value actually differs, so
 * bound lists refresh just for real edits. Identity goes by Id alone and ordering by Name.
 */
using System;
using System.Runtime.Serialization;
using ReactiveUI;

namespace QuaroVex.Core.Models
{
    /// <summary>
    /// A program of the vendor's catalogue. Lists sort it by Name, and Union tells two apart by Id.
    /// </summary>
    [DataContract]
    public class Program : ReactiveObject, IComparable<Program>
    {
        private string _installedVersion;
        private bool _installSuccessful;
        private bool _shouldUpdate;
        private string _status;

        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Url32 { get; set; }
        [DataMember] public string Url64 { get; set; }
        [DataMember] public string RegistryName32 { get; set; }
        [DataMember] public string RegistryName64 { get; set; }
        [DataMember] public string TaskName { get; set; }
        [DataMember] public string Arguments { get; set; }
        [DataMember] public string CurrentVersion { get; set; }

        /// <summary>
        /// With DataContract on the class, serializers that honour it write only DataMember
        /// properties, so Status and InstallSuccessful are left out of the serialized form.
        /// </summary>
        [DataMember]
        public string InstalledVersion
        {
            get => _installedVersion;
            set => this.RaiseAndSetIfChanged(ref _installedVersion, value);
        }

        [DataMember]
        public bool ShouldUpdate
        {
            get => _shouldUpdate;
            set => this.RaiseAndSetIfChanged(ref _shouldUpdate, value);
        }

        public string Status
        {
            get => _status;
            set => this.RaiseAndSetIfChanged(ref _status, value);
        }

        public bool InstallSuccessful
        {
            get => _installSuccessful;
            set => this.RaiseAndSetIfChanged(ref _installSuccessful, value);
        }

        /// <summary>
        /// Ordinal and case-insensitive, so "adobe" and "Adobe" sort together; a null other sorts
        /// before any named program.
        /// </summary>
        public int CompareTo(Program other) => string.Compare(Name, other?.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Programs built by InstalledPrograms get no Id, so they all have 0 and count as equal
        /// here. GetHashCode returns the same Id, so hashed sets agree with Equals.
        /// </summary>
        public override bool Equals(object obj) => obj is Program program && program.Id == Id;

        public override int GetHashCode() => Id;

        public override string ToString() => string.IsNullOrEmpty(Status) ? Name : $"{Name} - {Status}";
    }
}
