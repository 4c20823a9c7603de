// Stand-in for the game's build pieces: Piece, WearNTear and EffectList. The game cannot be had
// here; this is written from the calls in this repository.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name;
    public string m_description;
    public bool m_groundOnly;
    public bool m_canBeRemoved;
    public int m_comfort;
    public Sprite m_icon;
    public EffectList m_placeEffect = new EffectList();
}

public class WearNTear : MonoBehaviour
{
    public float m_health;
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public EffectList m_destroyedEffect = new EffectList();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled;
    }
}
