using UnityEngine;

// The parts of the hero's model that GenerateHeroModel shows or hides for the equipment worn.
public class HeroParts : MonoBehaviour
{
    public GameObject C_forearm_NoShield;
    public GameObject C_Shield_noDefense;
    public GameObject C_L_Gauntlet;
    public GameObject L_forearm;
    public GameObject L_forearm_shackled;
    public GameObject C_Helmet;
    public GameObject C_Chestplate;
    public GameObject C_L_Shoulder;
    public GameObject C_R_Shoulder;
    public GameObject C_R_leggear;
    public GameObject C_L_leggear;
    public GameObject C_Weapon;
}
