/*
 * Pairs an agent type with the NAS references it uses; NasList stays null until it is assigned.
 */
using System.Collections.Generic;

namespace ZENRATEC.Agent.Database
{
    public class SnapAgent
    {
        public SnapAgentType AgentType
        {
            get;
            set;
        }

        public List<SimpleNas> NasList
        {
            get;
            set;
        }

        public SnapAgent()
        {

        }
    }
}
