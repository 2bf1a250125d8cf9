namespace QuaroVex.Core.Models
{
    /// <summary>
    /// The signed-in user, stored in LiteDB with the password encrypted under the token.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public Meta Meta { get; set; } = new Meta();
    }

    public class Meta
    {
        public string Status { get; set; }
    }
}
