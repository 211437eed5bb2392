// Stand-in for BDArmory's radar part module and per-vessel radar data, as src/BDArmoryGroundRadarBridge.cs looks them up.
using System.Collections.Generic;
using BDArmory.Targeting;
using UnityEngine;

namespace BDArmory.Radar
{
    public class ModuleRadar : PartModule
    {
        public float radarGroundClutterFactor = 1f;
    }

    /// <summary>
    /// Holds the contacts of the latest radar scan: a scan is every contact added in one frame, and a
    /// frame that adds none leaves the display empty.
    /// </summary>
    public class VesselRadarData : MonoBehaviour
    {
        public Vessel myVessel;
        public List<ModuleRadar> availableRadars = new List<ModuleRadar>();
        public readonly List<TargetSignatureData> contacts = new List<TargetSignatureData>();
        private int scanFrame = -1;

        public void AddRadarContact(ModuleRadar radar, TargetSignatureData contactData, bool dataLock, bool receivedData)
        {
            if (scanFrame != Time.frameCount) { contacts.Clear(); scanFrame = Time.frameCount; }
            contacts.Add(contactData);
        }

        private void LateUpdate()
        {
            if (scanFrame != Time.frameCount) contacts.Clear();
        }
    }
}
