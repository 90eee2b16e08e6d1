/*
 * Creates and deletes drawing layers inside a transaction that the caller supplies and commits.
 * Deleting a layer first erases every entity on it in every block table record, including model
 * space, layouts and block definitions, and then erases the layer record. The current layer is
 * never deleted. No method here catches exceptions, so AutoCAD errors reach the caller.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

#pragma warning disable IDE0051
#pragma warning disable CA1416

namespace DalneNix.AutoCAD.StreetSmart.ViewModels
{
    public static class LayerManager
    {

        /// <summary>
        /// Does nothing when the name already exists, so color applies only to a layer this call
        /// creates and an existing layer keeps its colour.
        /// </summary>
        public static void CreateLayer(Database db, Transaction trans, string layerName, Color color)
        {
                        LayerTable layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                        if (!layerTable.Has(layerName))
                        {
                            // Write access is requested only when a record is actually added.
                            layerTable.UpgradeOpen();
                            LayerTableRecord layerRecord = new LayerTableRecord
                            {
                                Name = layerName,
                                Color = color
                            };
                            layerTable.Add(layerRecord);
                            trans.AddNewlyCreatedDBObject(layerRecord, true);
                        }
        }

        public static void RemoveLayer(Database db, Transaction trans, string layerName)
        {
            LayerTable layerTable = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(layerName))
            {
                ObjectId layerId = layerTable[layerName];
                LayerTableRecord layerRecord = (LayerTableRecord)trans.GetObject(layerId, OpenMode.ForWrite);
                // The current layer is skipped entirely, so neither its entities nor its record
                // are erased.
                if (db.Clayer != layerId)
                {
                    // Remove entities from the layer
                    EraseEntitiesOnLayer(db, trans, layerName);
                    // Erase the layer
                    layerRecord.Erase(true);
                }
            }
        }

        /// <summary>
        /// Collects ids in a first pass and erases them in a second, so no record is modified while
        /// its entities are being enumerated. Each entity's Layer is compared to layerName by exact
        /// string match.
        /// </summary>
        private static void EraseEntitiesOnLayer(Database db, Transaction trans, string layerName)
        {
            BlockTable blockTable = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            List<ObjectId> entitiesToErase = new List<ObjectId>();

            // Every block table record is scanned, so entities on this layer inside block
            // definitions are erased too, which changes every reference to those blocks.
            foreach (ObjectId blockTableRecordId in blockTable)
            {
                BlockTableRecord blockTableRecord = (BlockTableRecord)trans.GetObject(blockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId entityId in blockTableRecord)
                {
                    Entity entity = (Entity)trans.GetObject(entityId, OpenMode.ForRead);
                    if (entity.Layer == layerName)
                    {
                        entitiesToErase.Add(entityId);
                    }
                }
            }

            foreach (ObjectId entityId in entitiesToErase)
            {
                // Only the matched entities are reopened for write.
                Entity entity = (Entity)trans.GetObject(entityId, OpenMode.ForWrite);
                entity.Erase();
            }
        }
    }

}
