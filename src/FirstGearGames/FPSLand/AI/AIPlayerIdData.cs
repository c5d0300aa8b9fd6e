/*
 * Unity component holding one public integer, playerId, editable in the Inspector.
 */
using UnityEngine;

namespace FirstGearGames.FPSLand.AI
{
    public class AIPlayerIdData : MonoBehaviour
    {
        public int playerId;
    }
}
