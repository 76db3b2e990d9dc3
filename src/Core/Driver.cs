namespace ValtaBex.Core
{
    /// <summary>
    /// One line of Config\User_IDs.csv: the driver's name, team and user id.
    /// </summary>
    public class Driver
    {
        public string Name { get; set; }
        public string Team { get; set; }
        public string UserId { get; set; }
        public Driver(string name, string team, string userId)
        {
            Name = name;
            Team = team;
            UserId = userId;
        }
    }
}
