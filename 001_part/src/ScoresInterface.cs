using System.Text;
using System.Xml;
using TMPro;
using UnityEngine;

/// <summary>
/// Shows the high scores last read from the board, one line per score. It sits on the uploader
/// view, so the list is refreshed whenever that view is shown.
/// </summary>
public class ScoresInterface : MonoBehaviour
{
    public GameObject apiManager;
    public GameObject scoresText;

    void OnEnable()
    {
        RefreshScores();
    }

    public void RefreshScores()
    {
        APIManager api = apiManager.GetComponent<APIManager>();
        StringBuilder sb = new StringBuilder();
        if (api.XmlScores != null)
        {
            foreach (XmlNode score in api.XmlScores.SelectNodes("//score"))
            {
                // A game missing from the manifest is shown by its id.
                XmlNode game = api.hssTable.GetGameByID(score.Attributes["game"].Value);
                sb.Append(game != null ? Homebrew.Title(game) : score.Attributes["game"].Value).Append("  ")
                    .Append(score.Attributes["initials"].Value).Append("  ")
                    .Append(score.Attributes["value"].Value).Append('\n');
            }
        }
        scoresText.GetComponent<TMP_Text>().text = sb.Length == 0 ? "No high scores." : sb.ToString().TrimEnd('\n');
    }
}
