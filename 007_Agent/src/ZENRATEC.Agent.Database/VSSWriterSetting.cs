/*
 * VSS writer selection plus pre- and post-script paths, saved under VSSWriterSetting and Scripts.
 * VSSWriterList starts as an empty list, so it is not null unless something reassigns it.
 */
using System.Collections.Generic;

namespace ZENRATEC.Agent.Database
{    
    public class VSSWriter
    {
        public string VSSWriterName;
        public string VSSWriterID;
        
        public VSSWriter() {}
    }

    public class VSSWriterSetting
    {
        public bool Configured;
        public bool IsAllVSSWriterSelected;
        public List<VSSWriter> VSSWriterList = new List<VSSWriter>();
        public string PreScriptPath;
        public string PostScriptPath;
        
        public VSSWriterSetting() {}
    }
}
