// Stands in for the game's enemies: the base AI with its voice, and the bracken, dog and giant kinds.
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public AudioSource creatureVoice;
}

public class FlowermanAI : EnemyAI
{
    public AudioSource creatureAngerVoice;
}

public class MouthDogAI : EnemyAI
{
    public AudioClip breathingSFX;
}

public class ForestGiantAI : EnemyAI { }
