// Stands in for the game's science bookkeeping (ResearchAndDevelopment, ScienceSubject, ScienceData) and ScreenMessages.
using System.Collections.Generic;
using UnityEngine;

public enum TransactionReasons { None, ScienceTransmission, VesselRecovery, ContractReward, Cheating }

public class ResearchAndDevelopment
{
    public static ResearchAndDevelopment Instance;
    public float Science;
    /// <summary>Every AddScience call, in order.</summary>
    public List<KeyValuePair<float, TransactionReasons>> Transactions = new List<KeyValuePair<float, TransactionReasons>>();
    /// <summary>
    /// The game also fires a science-changed event here; this stub only adds to Science and logs
    /// the transaction.
    /// </summary>
    public void AddScience(float value, TransactionReasons reason)
    {
        Science += value;
        Transactions.Add(new KeyValuePair<float, TransactionReasons>(value, reason));
    }
}

public class ScienceSubject
{
    public string id, title;
    public ScienceSubject() { }
    public ScienceSubject(string id, string title) { this.id = id; this.title = title; }
}

public class ScienceData
{
    public string subjectID, title, extraResultString;
    public float dataAmount;
    public ScienceData() { }
    public ScienceData(float amount, string subjectID, string title) { dataAmount = amount; this.subjectID = subjectID; this.title = title; }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public class ScreenMessage
{
    public string message;
    public float duration, startTime;
    public ScreenMessageStyle style;
}

public static class ScreenMessages
{
    /// <summary>Every message posted, oldest first.</summary>
    public static List<ScreenMessage> Messages = new List<ScreenMessage>();
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        // Nothing is drawn on screen; the message is only recorded with its start time.
        ScreenMessage m = new ScreenMessage { message = message, duration = duration, style = style, startTime = Time.realtimeSinceStartup };
        Messages.Add(m);
        return m;
    }
    /// <summary>Messages still within their duration.</summary>
    public static List<ScreenMessage> Current() => Messages.FindAll(m => Time.realtimeSinceStartup - m.startTime <= m.duration);
}
