// Stand-in for the game's TimeOfDay (the day clock and the quota), since the game cannot run here.
using UnityEngine;

public partial class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public int numberOfHours = 18;
    public float lengthOfHours = 50f;
    public float totalTime;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public int hour;
    public int profitQuota = 130;
    public int quotaFulfilled;
    public int daysUntilDeadline = 3;

    void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
    }

    // The clock runs from 6:00 while the ship is down; at midnight the ship leaves.
    void Update()
    {
        var sor = StartOfRound.Instance;
        if (sor == null || !sor.shipHasLanded || sor.shipIsLeaving) return;
        currentDayTime = Mathf.Min(currentDayTime + Time.deltaTime, totalTime);
        normalizedTimeOfDay = currentDayTime / totalTime;
        hour = (int)(normalizedTimeOfDay * numberOfHours);
        if (currentDayTime >= totalTime)
        {
            System.Console.WriteLine("[Game] midnight: the ship leaves without the stragglers");
            sor.ShipLeave();
        }
    }

    public void EndDay()
    {
        currentDayTime = normalizedTimeOfDay = 0f;
        hour = 0;
        if (daysUntilDeadline > 0) daysUntilDeadline--;
    }

    public void ResetQuota()
    {
        profitQuota = 130;
        quotaFulfilled = 0;
        daysUntilDeadline = 3;
    }
}
