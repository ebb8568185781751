/*
 * Makes its collider a trigger and asks BRC_Football to reset the ball whenever the ball object
 * enters or stays inside it.
 */
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class BallKillTrigger : MonoBehaviour
{
    void Awake()
    {
        var col = GetComponent<Collider>();
        // Forcing isTrigger ensures the trigger callbacks below receive the ball.
        if (!col.isTrigger) {
            col.isTrigger = true;
            Debug.Log("[BallKillTrigger] Collider set to trigger automatically.");
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (BRC_Football.ball == null) return;
        if (other.gameObject == BRC_Football.ball)
        {
            Debug.Log("[FOOTBALL] Ball entered kill zone, requesting reset...");
            BRC_Football.Instance.TryResetBall();
        }
    }

    void OnTriggerStay(Collider other)
    {
        // Repeats the reset request every physics step while the ball remains inside the zone.
        if (BRC_Football.ball == null) return;
        if (other.gameObject == BRC_Football.ball)
        {
            BRC_Football.Instance.TryResetBall();
        }
    }
}
