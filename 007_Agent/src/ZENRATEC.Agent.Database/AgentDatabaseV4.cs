namespace ZENRATEC.Agent.Database
{
    // the database GetInstance keeps; it reads and writes the V3 file format
    internal class AgentDatabaseV4 : AgentDatabaseV3
    {
        /// <summary>
        /// Adds nothing; both constructors defer to AgentDatabaseV3, including version "3".
        /// </summary>
        public AgentDatabaseV4()
        {
        }

        /// <summary>
        /// Upgrade path: copies the older database's settings through the V3 constructor.
        /// </summary>
        public AgentDatabaseV4(AgentDatabase db)
            : base(db)
        {
        }
    }
}
