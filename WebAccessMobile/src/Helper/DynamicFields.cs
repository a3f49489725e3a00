using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.Helper
{
  /// <summary>
  /// Computes dependent field choices for a template by running its form logic rules against entry
  /// values overlaid with client changes.
  /// </summary>
  public class DynamicFields
  {
    /// <summary>
    /// Each assignment replaces all earlier changes rather than merging with them.
    /// </summary>
    public List<Dictionary<string, object>> FieldChanges
    {
      set
      {
        FieldChangesHelper(value);
      }
    }

    /// <summary>
    /// Each read writes the pending changes into the field data again and reruns every rule.
    /// </summary>
    public SerializableDictionary<string, object> Values
    {
      get
      {
        return GetFormLogicValuesHelper(m_allChanges);
      }
    }

    private WebAccessMobileCommon.Connection.WAMRepository repo;
    private FieldValueCollection m_fieldData;
    private TemplateInfo m_template;
    private Dictionary<string, object> m_allChanges;

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public static DynamicFields For(string repoName, int entryId, int templateId, HttpSessionState session)
    {
      return new DynamicFields(repoName, entryId, templateId, session);
    }

    /// <summary>
    /// Maps each rule's field id, as a string, to its parent fields; a later rule for the same
    /// field overwrites an earlier one.
    /// </summary>
    public static object GetFormLogicRules(TemplateInfo template)
    {
      List<int> controllingTemplateFields = new List<int>();

      IFormLogicRuleInfo[] rules = template.GetFormLogicRules();
      Dictionary<string, Array> rslt2 = new Dictionary<string, Array>();
      for (int i = 0; i < rules.Length; ++i)
      {
        rslt2[rules[i].FieldId.ToString()] = rules[i].ParentFields;
      }
      return rslt2;
    }

    DynamicFields(string repoName, int entryId, int templateId, HttpSessionState session)
    {
      WebAccessMobileSession m_currentSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
      repo = m_currentSession.ConnectionManager.GetRepositoryByName(repoName, false, "", "");

      // Entry ids of zero or less start from empty field values, so only the client changes drive
      // the rules.
      if (entryId > 0)
      {
        EntryInfo entry = repo.OpenEntries.GetEntry(entryId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
        m_template = Template.GetInfo(templateId, repo.Session);

        FormLogicRuleInfo[] rules = (FormLogicRuleInfo[])m_template.GetFormLogicRules();

        m_fieldData = new FieldValueCollection();
        m_fieldData = entry.GetFieldValues();
      }
      else
      {
        m_fieldData = new FieldValueCollection(); // we will not persist it
      }
      
      m_template = Template.GetInfo(templateId, repo.Session);
    }

    private void FieldChangesHelper(List<Dictionary<string, object>> fieldChanges)
    {
      // Clear the fields if not cleared before
      if (m_allChanges == null)
      {
        m_allChanges = new Dictionary<string, object>();
      }
      else
      {
        m_allChanges.Clear();
      }

      foreach (Dictionary<string, object> change in fieldChanges)
      {
        object fieldName = -1, fieldValue = null;
        // Changes lacking a name or a value are skipped silently.
        if (change.TryGetValue("name", out fieldName) && change.TryGetValue("value", out fieldValue))
        {
          ArrayList arr1  = fieldValue as ArrayList;
          if (arr1 != null)
          {
            fieldValue = arr1.ToArray();
          }

          object[] arr = fieldValue as object[];
          if (arr != null)
          {
            // NOTE: WAC is NOT sending out multivalue fields, so we won't get our values at all, if we don't do this hack which will pick up the first non-empty value of array 
            string str = arr.FirstOrDefault(str1 => !string.IsNullOrEmpty(str1 as string)) as string;
            // Multi-value input is reduced to one element: the first non-empty string, or an empty
            // array when none exists.
            fieldValue = (string.IsNullOrEmpty(str)) ? new object[0] : new object[] { str };
          }

          m_allChanges[fieldName as string] = fieldValue;
        }
      }
    }
    
    private SerializableDictionary<string, object> GetFormLogicValuesHelper(Dictionary<string, object> fieldChanges)
    {
      foreach (var change in fieldChanges)
      {
        var fieldName = change.Key;
        object fieldValue = change.Value;

        object[] values = fieldValue as object[];
        if (values != null)
        {
          // An empty array becomes an empty string so the field still counts as set.
          if (values.Length == 0)
          {
            fieldValue = string.Empty;
          }
          else
          {
            fieldValue = values[0].ToString();
          }
        }
        m_fieldData[fieldName] = fieldValue;
      }

      IFormLogicRuleInfo[] formLogicRules = m_template.GetFormLogicRules();

      SerializableDictionary<string, object> rslt = new SerializableDictionary<string, object>();

      // Remove out the fields that the client sends that aren't part of this template (ie. another template's fields).
      // It will cause a dataset error. This shouldn't happen unless something is broken.
      List<string> removeKeys = new List<string>();
      foreach (var field in m_fieldData)
      {
        if (!m_template.ContainsField(field.Key))
        {
          removeKeys.Add(field.Key);
        }
      }
      foreach (string key in removeKeys)
      {
        m_fieldData.Remove(key);
      }

      // Make sure every single template field is included in the fieldvalue collection.
      // Not all fields are updated, so we'll be getting a bunch of null ex.s for unchanged
      // fields, which would result in no results everytime a form logic field got changed.
      foreach (FieldInfo fieldInfo in m_template.Fields)
      {
        if (!m_fieldData.ContainsField(fieldInfo.Name))
        {
          m_fieldData[fieldInfo.Name] = string.Empty;
        }
      }

      for (int i = 0; i < formLogicRules.Length; ++i)
      {
        IFormLogicRuleInfo formLogicRule = formLogicRules[i];
        int fieldId = formLogicRule.FieldId;
        List<string> childValues = new List<string>();
        try
        {
          // Complex rules may update this count by reference; it is not read afterwards.
          int numParamsRequired = 1;
          using (Obnevio.RepositoryAccess.Data.ILfDataReader dr = formLogicRule.IsSimple ? formLogicRule.GetDataReader(m_fieldData) : formLogicRule.GetDataReader(m_fieldData, ref numParamsRequired))
          {
            if (dr.HasRows)
            {
              while (dr.Read())
              {
                if (!dr.IsDBNull(0))
                {
                  childValues.Add(dr.GetString(0));
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          // A failing rule is logged and yields an empty choice list rather than stopping the
          // others.
          AppServerLogger.LogException(ex);
        }
        rslt[fieldId.ToString()] = childValues.ToArray();
      }

      return rslt;
    }
  }
}
