/*
 * Reports a goal for its team when an object whose name contains "Football" enters the trigger. It
 * then ignores further entries until Unlock is called.
 */
using UnityEngine;

public enum GoalTeam { Red, Blue }
public class GoalTriggerWatcher : MonoBehaviour
{
    public GoalTeam team;
    public System.Action<GoalTeam> OnGoal;
    private bool locked;

    void OnTriggerEnter(Collider other)
    {
        if (locked) return;

        Debug.Log("[GoalTrigger] Hit by: " + other.name);

        if (!other.name.Contains("Football")) return;
        // Locking before invoking keeps a lingering ball from scoring twice.
        locked = true;
        OnGoal?.Invoke(team);
    }
    public void Unlock()
    {
        locked = false;
    }
}
