using System;
using System.Xml;
using UnityEngine;

/// <summary>
/// Loads the game manifest from the update server into hssTable, and holds the high scores read
/// from the board for the uploader.
/// </summary>
public class APIManager : MonoBehaviour
{
    /// <summary>
    /// Created once: other components keep this reference, and the load fills it in place.
    /// </summary>
    public HSSTable hssTable = new HSSTable();

    public XmlDocument XmlScores { get; set; }

    // Loaded in Awake so that it is there before any Start reads it.
    void Awake()
    {
        try
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            XmlDocument doc = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(BKResources.manifestURL, settings))
            {
                doc.Load(reader);
            }
            hssTable.manifest = doc;
            hssTable.isManifestValid = true;
        }
        catch (Exception e)
        {
            // The manifest stays empty and invalid; BiosManager then reports the missing connection.
            Debug.Log("Error loading manifest: " + e.Message);
        }
    }
}
