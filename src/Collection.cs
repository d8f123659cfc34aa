using System.Runtime.Serialization;

namespace SocialRipper {
    /// <summary>
    /// A named group of clips kept in the session. Id and Name are properties because the combo
    /// boxes read them through DisplayMemberPath and SelectedValuePath.
    /// </summary>
    [DataContract]
    public class Collection {
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
    }
}
