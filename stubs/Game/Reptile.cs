// Stand-in for the game's player component. src/ only reads its transform.
using UnityEngine;

namespace Reptile
{
    public class Player : MonoBehaviour { }
}
