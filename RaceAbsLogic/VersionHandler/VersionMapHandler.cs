using System.Collections.Generic;
using RaceAbsLogic.AbsAccess;

namespace RaceAbsLogic.VersionHandler
{
    /// <summary>
    /// Finds the layout of a layout folder.
    /// </summary>
    public class VersionMapHandler
    {
        private static VersionMapHandler _instance;
        private readonly AbsAccessManager _access;

        private VersionMapHandler(AbsAccessManager access)
        {
            _access = access;
        }

        public static VersionMapHandler GetInstance(AbsAccessManager access)
        {
            if (_instance == null)
            {
                _instance = new VersionMapHandler(access);
            }

            return _instance;
        }

        /// <summary>The layout of a folder such as "_7"; null when no layout has that folder.</summary>
        public VersionMap GetValidVersionMapForId(string folderName)
        {
            int layoutId;
            if (folderName == null || !int.TryParse(folderName.TrimStart('_'), out layoutId))
            {
                return null;
            }

            List<VersionMap> maps = _access.GetLayoutCustomDisplyList();
            return maps.Find(map => map.Layout_Id == layoutId);
        }
    }
}
