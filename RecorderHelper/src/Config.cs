/*
 * Stores recorder settings in one XML file and maps objects to and from it by reflection, through
 * one shared instance returned by getConfig. The parsed document is cached with two lookup tables:
 * global setting elements keyed by element name, and capture source elements keyed by their
 * integer oid attribute. Reads load the file once and then reuse the cache. Save and Delete take a
 * named system mutex, reload the file from disk, change one entry and rewrite the whole file.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Threading;

using Microsoft.Win32;

using GBPVR.Public;

namespace RecorderHelper
{
  [XmlType("settings")]
  public class Config
  {
    [NonSerialized]
    private static Config config = new Config();

    [NonSerialized]
    private HybridDictionary globalSettingNodes;
    [NonSerialized]
    private HybridDictionary captureSourceNodes;

    /// <summary>
    /// Filled on the first GetConfigFileName call and reused after that.
    /// </summary>
    [NonSerialized]
    private string configFileName;
    [NonSerialized]
    private XmlDocument doc;

    /// <summary>
    /// Finds the global group named after the caller's assembly, then selects settingName inside
    /// it. Returns null when either is absent. Example: an object from assembly Foo and settingName
    /// "bar" read the text of settings/globalSettings/Foo/bar.
    /// </summary>
    public string GetSetting(Object moduleObject, string settingName)
    {
      // Uses the assembly of the runtime type, so all objects from one assembly share one settings
      // group.
      string moduleName = moduleObject.GetType().Assembly.GetName().Name;

      Logger.Verbose("RecorderHelperConfig: GetSettings(" + moduleName + ", " + settingName + ")");

      // Reuses the cached document when one exists, so a read reflects the file as of the last
      // load, Save or Delete.
      LoadFromFile(false);

      XmlNode globalSettingsNode = (XmlNode)globalSettingNodes[moduleName];
      if (globalSettingsNode == null)
      {
        Logger.Verbose("RecorderHelperConfig: GetSettings, globalSettingsNode == null");
        return null;
      }

      // settingName is evaluated as an XPath expression relative to the module element. A plain
      // name selects the first child with that name.
      XmlNode settingNode = globalSettingsNode.SelectSingleNode(settingName);

      if (settingNode == null)
      {
        Logger.Verbose("RecorderHelperConfig: GetSettings, settingNode == null");
        return null;
      }

      if (settingNode.InnerText != null)
        Logger.Verbose("RecorderHelperConfig: GetSettings, return '" + settingNode.InnerText + "'");
      else
        Logger.Verbose("RecorderHelperConfig: GetSettings, return null");

      return settingNode.InnerText;
    }

    /// <summary>
    /// Fills the given object in place from the cached capture source element. When no element has
    /// that oid, the object keeps its current field values.
    /// </summary>
    public void Load(int captureSourceOID, IRecordingSourceConfiguration config)
    {
      Logger.Verbose("RecorderHelperConfig: Load(" + captureSourceOID.ToString() + ")");

      LoadFromFile(false);

      XmlNode captureSourceNode = (XmlNode)captureSourceNodes[captureSourceOID];
      if (captureSourceNode != null)
      {
        // The hash key returned here is ignored. It matters only for items loaded into dictionary
        // fields.
        CopyNodeToObject(captureSourceNode, config);
      }
      else
      {
        Logger.Verbose("RecorderHelperConfig: Load(" + captureSourceOID.ToString() + "): Missing!");
      }
    }

    public void Save(int captureSourceOID, IRecordingSourceConfiguration config)
    {
      Logger.Verbose("RecorderHelperConfig: Save(" + captureSourceOID.ToString() + ")");

      using (Mutex mutex = new Mutex(false, "RecorderHelper"))
      {
        // The mutex is named, so it is shared across processes. Waiting more than 5000 ms throws
        // instead of writing without it.
        if (!mutex.WaitOne(5000, false))
          throw new ApplicationException("Could not acquire RecorderHelper mutex");

        try
        {
          // Forces a reload inside the mutex, so entries that other processes wrote since this
          // instance last loaded are kept when the file is rewritten.
          LoadFromFile(true);

          // The node is built in the freshly loaded document, so SaveToFile can attach it.
          // LoadFromFile finds only elements named captureSource that carry an oid attribute. The
          // object's type therefore needs an XmlType of captureSource and an oid attribute field
          // for the entry to be found again.
          XmlNode captureSourceNode = ConvertObjectToNode(config);
          captureSourceNodes[captureSourceOID] = captureSourceNode;

          SaveToFile();
        }
        finally
        {
          // Released in finally, so a failed load or save does not leave the mutex held by this
          // thread.
          mutex.ReleaseMutex();
        }
      }
    }

    public void Delete(int captureSourceOID)
    {
      Logger.Verbose("RecorderHelperConfig: Delete(" + captureSourceOID.ToString() + ")");

      using (Mutex mutex = new Mutex(false, "RecorderHelper"))
      {
        if (!mutex.WaitOne(5000, false))
          throw new ApplicationException("Could not acquire RecorderHelper mutex");

        try
        {
          LoadFromFile(true);

          // Removing an oid that is not present does nothing, but the file is still rewritten.
          captureSourceNodes.Remove(captureSourceOID);

          SaveToFile();
        }
        finally
        {
          mutex.ReleaseMutex();
        }
      }
    }

    /// <summary>
    /// Sets the non-public instance fields of value from node, reading element text, attribute
    /// values or child collections. It returns the typed value of the last field marked XmlHashKey
    /// that was found, or null if none was found. Fields missing from the XML keep their current
    /// values.
    /// </summary>
    private object CopyNodeToObject(XmlNode node, object value)
    {
      Type type = value.GetType();

      FieldInfo[] fields = type.GetFields(
          BindingFlags.NonPublic | BindingFlags.Instance);

      object hashKey = null;
      foreach (FieldInfo field in fields)
      {
        // Fields marked NonSerialized are skipped.
        if ((field.Attributes & FieldAttributes.NotSerialized) != FieldAttributes.NotSerialized)
        {
          XmlArrayAttribute[] arrayAttributes = (XmlArrayAttribute[])field.GetCustomAttributes(typeof(XmlArrayAttribute), false);
          XmlArrayItemAttribute[] arrayItemAttributes = (XmlArrayItemAttribute[])field.GetCustomAttributes(typeof(XmlArrayItemAttribute), false);

          XmlAttributeAttribute[] attributeAttributes = (XmlAttributeAttribute[])field.GetCustomAttributes(typeof(XmlAttributeAttribute), false);

          XmlElementAttribute[] elementAttributes = (XmlElementAttribute[])field.GetCustomAttributes(typeof(XmlElementAttribute), false);

          XmlHashKeyAttribute[] hashKeyAttributes = (XmlHashKeyAttribute[])field.GetCustomAttributes(typeof(XmlHashKeyAttribute), false);

          object fieldValue = null;

          // A collection field needs both XmlArray and XmlArrayItem. The item class comes from
          // XmlArrayItem.Type, is built with its parameterless constructor and is filled
          // recursively. The element name comes from XmlElement or from the field name.
          if (arrayAttributes.Length > 0 && arrayItemAttributes.Length > 0)
          {
            string fieldName;
            if (elementAttributes.Length > 0 && elementAttributes[0].ElementName.Length > 0)
              fieldName = elementAttributes[0].ElementName;
            else
              fieldName = field.Name;

            XmlNode fieldNode = node.SelectSingleNode(fieldName);
            if (fieldNode != null)
            {
              Logger.Verbose("RecorderHelperConfig: LoadArray: " + fieldName);

              // Dictionary fields get a Hashtable keyed by each item's hash key field.
              // Hashtable.Add throws on a duplicate or null key, for example when two items have
              // the same key value.
              if (typeof(IDictionary).IsAssignableFrom(field.FieldType))
              {
                Hashtable fieldItems = new Hashtable();

                foreach (XmlNode fieldItemNode in fieldNode.ChildNodes)
                {
                  Logger.Verbose("RecorderHelperConfig: LoadDictionaryItem: " + arrayItemAttributes[0].Type.Name);

                  object fieldItemValue = arrayItemAttributes[0].Type.GetConstructor(System.Type.EmptyTypes).Invoke(null);
                  object fieldItemKey = CopyNodeToObject(fieldItemNode, fieldItemValue);
                  fieldItems.Add(fieldItemKey, fieldItemValue);
                }

                fieldValue = fieldItems;
              }
              else
              {
                // Other collection fields get an ArrayList. The field type must accept an
                // ArrayList when it is assigned below.
                ArrayList fieldItems = new ArrayList();

                foreach (XmlNode fieldItemNode in fieldNode.ChildNodes)
                {
                  Logger.Verbose("RecorderHelperConfig: LoadArrayItem: " + arrayItemAttributes[0].Type.Name);

                  object fieldItemValue = arrayItemAttributes[0].Type.GetConstructor(System.Type.EmptyTypes).Invoke(null);
                  CopyNodeToObject(fieldItemNode, fieldItemValue);
                  fieldItems.Add(fieldItemValue);
                }

                fieldValue = fieldItems;
              }
            }
            else
              Logger.Verbose("RecorderHelperConfig: LoadArray: Missing!: " + fieldName);
          }
          else if (attributeAttributes.Length > 0)
          {
            string fieldName;
            // An empty AttributeName falls back to the field name.
            if (attributeAttributes[0].AttributeName.Length > 0)
              fieldName = attributeAttributes[0].AttributeName;
            else
              fieldName = field.Name;

            XmlAttribute fieldAttribute = node.Attributes[fieldName];

            if (fieldAttribute != null)
            {
              Logger.Verbose("RecorderHelperConfig: LoadAttribute: " + fieldName + "=" + fieldAttribute.Value);
              fieldValue = fieldAttribute.Value;
            }
            else
              Logger.Verbose("RecorderHelperConfig: LoadAttribute: Missing!: " + fieldName);
          }
          else 
          {
            string fieldName;
            if (elementAttributes.Length > 0 && elementAttributes[0].ElementName.Length > 0)
              fieldName = elementAttributes[0].ElementName;
            else
              fieldName = field.Name;

            XmlNode fieldNode = node.SelectSingleNode(fieldName);
            if (fieldNode != null)
            {
              Logger.Verbose("RecorderHelperConfig: LoadElement: " + fieldName + "=" + fieldNode.InnerText);
              fieldValue = fieldNode.InnerText;
            }
            else
              Logger.Verbose("RecorderHelperConfig: LoadElement: Missing!: " + fieldName);
          }

          // Everything read above is either text or a collection built above. Text is converted to
          // the field type here. Example: "5" becomes 5 for an int field, and an enum member name
          // is parsed to that member.
          if (fieldValue != null)
          {
            // Only the Hashtable or ArrayList built above reaches this branch.
            if (typeof(ICollection).IsAssignableFrom(field.FieldType))
            {
              field.SetValue(value, fieldValue);
            }
            else if (field.FieldType.IsEnum)
            {
              field.SetValue(value, Enum.Parse(field.FieldType, fieldValue.ToString()));
            }
            else if (typeof(Guid).IsAssignableFrom(field.FieldType))
            {
              // Guid has its own branch because Convert.ChangeType does not handle it.
              field.SetValue(value, new Guid(fieldValue.ToString()));
            }
            else
            {
              field.SetValue(value, Convert.ChangeType(fieldValue, field.FieldType));
            }

            if (hashKeyAttributes.Length > 0)
            {
              // Read back after conversion, so the key has the field's type, such as an int
              // instead of its text.
              hashKey = field.GetValue(value);
            }
          }
        }
      }

      return hashKey;
    }

    /// <summary>
    /// Builds an element named by the type's XmlType, or by the class name, in the cached document.
    /// Each non-public instance field that is not NonSerialized and not null becomes a child
    /// element, an attribute or a collection element. Null fields are left out, so a later load
    /// leaves them untouched.
    /// </summary>
    private XmlNode ConvertObjectToNode(object value)
    {
      Type type = value.GetType();

      XmlTypeAttribute[] typeAttributes = (XmlTypeAttribute[])type.GetCustomAttributes(typeof(XmlTypeAttribute), false);

      XmlNode node;
      if (typeAttributes.Length > 0 && typeAttributes[0].TypeName.Length > 0)
        node = doc.CreateElement(typeAttributes[0].TypeName);
      else
        node = doc.CreateElement(type.Name);

      FieldInfo[] fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
      foreach (FieldInfo field in fields)
      {
        object fieldValue = field.GetValue(value);
        if ((field.Attributes & FieldAttributes.NotSerialized) != FieldAttributes.NotSerialized 
            && fieldValue != null)
        {
          XmlArrayAttribute[] arrayAttributes = (XmlArrayAttribute[])field.GetCustomAttributes(typeof(XmlArrayAttribute), false);

          XmlAttributeAttribute[] attributeAttributes = (XmlAttributeAttribute[])field.GetCustomAttributes(typeof(XmlAttributeAttribute), false);

          XmlElementAttribute[] elementAttributes = (XmlElementAttribute[])field.GetCustomAttributes(typeof(XmlElementAttribute), false);

          // XmlArray alone marks a collection here. Reading it back also needs XmlArrayItem.
          if (arrayAttributes.Length > 0)
          {
            string childName;
            if (elementAttributes.Length > 0 && elementAttributes[0].ElementName.Length > 0)
              childName = elementAttributes[0].ElementName;
            else
              childName = field.Name;
            Logger.Verbose("RecorderHelperConfig: SaveArray: " + childName);

            XmlElement child = doc.CreateElement(childName);

            // Only dictionary values are written. Their keys are rebuilt on load from each value's
            // XmlHashKey field.
            if (typeof(IDictionary).IsAssignableFrom(field.FieldType))
            {
              foreach (DictionaryEntry fieldItem in (fieldValue as IEnumerable))
              {
                Logger.Verbose("RecorderHelperConfig: SaveDictionaryItem: " + fieldItem.GetType().Name);
                child.AppendChild(ConvertObjectToNode(fieldItem.Value));
              }
            }
            else
            {
              foreach (Object fieldItem in (fieldValue as IEnumerable))
              {
                Logger.Verbose("RecorderHelperConfig: SaveArrayItem: " + fieldItem.GetType().Name);
                child.AppendChild(ConvertObjectToNode(fieldItem));
              }
            }

            node.AppendChild(child);
          }
          else if (attributeAttributes.Length > 0)
          {
            string attributeName;
            if (attributeAttributes[0].AttributeName.Length > 0)
              attributeName = attributeAttributes[0].AttributeName;
            else
              attributeName = field.Name;

            XmlAttribute attribute = doc.CreateAttribute(attributeName);
            // Values are stored as ToString text, which CopyNodeToObject parses back by field
            // type.
            attribute.Value = fieldValue.ToString();

            node.Attributes.Append(attribute);

            Logger.Verbose("RecorderHelperConfig: SaveAttribute: " + attribute.Name + "=" + attribute.Value);
          }
          else
          {
            string elementName;
            if (elementAttributes.Length > 0 && elementAttributes[0].ElementName.Length > 0)
              elementName = elementAttributes[0].ElementName;
            else
              elementName = field.Name;

            XmlElement element = doc.CreateElement(elementName);
            element.InnerText = fieldValue.ToString();

            node.AppendChild(element);

            Logger.Verbose("RecorderHelperConfig: SaveElement: " + element.Name + "=" + element.InnerText);
          }
        }
      }

      return node;
    }    

    /// <summary>
    /// Parses the file on the first call, or on every call when reload is true. A missing file
    /// leaves an empty document and empty tables.
    /// </summary>
    private void LoadFromFile(bool reload)
    {
      if (!(reload || (doc == null)))
        return;

      Logger.Verbose("RecorderHelperConfig: LoadFromFile()");

      doc = new XmlDocument();
      // With no resolver, external resources such as DTDs are not fetched.
      doc.XmlResolver = null;
      if (File.Exists(GetConfigFileName()))
        doc.Load(GetConfigFileName());

      globalSettingNodes = new HybridDictionary();
      foreach (XmlNode fieldNode in doc.SelectNodes("settings/globalSettings/*"))
      {
        globalSettingNodes[fieldNode.Name] = fieldNode;
      }

      captureSourceNodes = new HybridDictionary();
      foreach (XmlNode fieldNode in doc.SelectNodes("settings/captureSources/captureSource"))
      {
        // Each captureSource needs an oid attribute that parses as an int. If oids are duplicated,
        // the later element replaces the earlier one.
        int oid = Convert.ToInt32(fieldNode.Attributes.GetNamedItem("oid").Value);
        captureSourceNodes[oid] = fieldNode;
      }
    }

    /// <summary>
    /// Rebuilds the document around the nodes held in the two tables and writes it over the config
    /// file. Anything in the old file outside these two groups is dropped.
    /// </summary>
    private void SaveToFile()
    {
      Logger.Verbose("RecorderHelperConfig: SaveToFile()");

      // Clears the document, but the stored nodes still belong to it, so they can be appended
      // again below.
      doc.RemoveAll();

      doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));

      XmlNode settingsNode = doc.CreateElement("settings");
      doc.AppendChild(settingsNode);

      XmlNode globalSettingsNode = doc.CreateElement("globalSettings");
      settingsNode.AppendChild(globalSettingsNode);

      ArrayList globalSettingNodesKeys = new ArrayList(globalSettingNodes.Keys);
      // Sorted with the default comparer, so element order in the file does not depend on
      // dictionary order.
      globalSettingNodesKeys.Sort();
      foreach (string key in globalSettingNodesKeys)
      {
        globalSettingsNode.AppendChild((XmlNode)globalSettingNodes[key]);
      }

      XmlNode captureSourcesNode = doc.CreateElement("captureSources");
      settingsNode.AppendChild(captureSourcesNode);

      ArrayList captureSourceNodesKeys = new ArrayList(captureSourceNodes.Keys);
      captureSourceNodesKeys.Sort();
      // Keys are ints, as put in by LoadFromFile and Save. For example, oids 12, 3 and 7 are
      // written as 3, 7, 12.
      foreach (int key in captureSourceNodesKeys)
      {
        captureSourcesNode.AppendChild((XmlNode)captureSourceNodes[key]);
      }

      doc.Save(GetConfigFileName());
    }

    /// <summary>
    /// Reads the install directory once from a value under HKEY_LOCAL_MACHINE and caches
    /// config-recorders.xml inside that directory.
    /// </summary>
    private string GetConfigFileName()
    {
      if (configFileName == null)
      {
        RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\devnz\\");
        string installDir = (string)rk.GetValue("GBPVR InstallDir");
        rk.Close();
        configFileName = Path.Combine(installDir, "config-recorders.xml");
      }
      return configFileName;
    }

    public static Config getConfig()
    {
      return config;
    }
  }

  /// <summary>
  /// Marks the field whose loaded value becomes the key when its item is read into a dictionary
  /// field.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
  public class XmlHashKeyAttribute : System.Attribute
  {
  }
}
