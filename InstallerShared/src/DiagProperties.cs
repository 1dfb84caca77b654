/*
 * Stores installer properties in memory as a string dictionary: SetProperty adds a name or
 * overwrites its value, GetProperty returns an empty string for unknown names rather than null,
 * and GetOldProperty always returns null; names are case-sensitive.
 */
using System.Collections.Generic;
using InstallerInterfaces;

namespace InstallerShared
{
   public class DiagProperties : IProperties
   {
      private readonly Dictionary<string, string> m_propList;

      public DiagProperties()
      {
         m_propList = new Dictionary<string, string>();
      }

      public void SetProperty(string name, string value)
      {
         if (!m_propList.ContainsKey(name))
         {
            m_propList.Add(name, value); 
         }
         else
         {
            m_propList[name] = value;
         }
      }

      public string GetProperty(string name)
      {
         string result = string.Empty;
         if (m_propList.ContainsKey(name))
         {
            result = m_propList[name];
         }
         return result;
      }

      public string GetOldProperty(string name)
      {
          return null;
      }
   }
}
