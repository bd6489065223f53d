/*
 * Grasshopper component that joins a base path and a name, makes sure a directory exists there,
 * and reports the outcome on three outputs. SolveInstance stops early with a warning when either
 * input is missing or empty. Otherwise it creates the directory if absent and checks it again
 * before reporting success. Every exit path writes all three outputs, and each list holds either
 * no entry or one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using RalvoNix.Gh;

namespace RalvoNix.Components
{
    public class CreateProjectDir : GH_Component
    {
        public override Guid ComponentGuid
        {
            get { return new Guid("c9d4e5f6-a7b8-4c9d-a1b2-c3d4e5f6a7b8"); }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        public CreateProjectDir()
            : base("Create Project Directory", "NewDir",
                "Creates a directory at the specified path with the given name",
                "RalvoNix", "Admin")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Path", "P", "Base directory path", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N", "Directory name to create", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // FullPath and OutName are lists although a solve adds at most one entry; an empty
            // list means nothing was created or verified.
            pManager.AddTextParameter("FullPath", "FP", "Full path of created directory", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Success", "S", "True if directory was created successfully", GH_ParamAccess.item);
            pManager.AddTextParameter("OutName", "ON", "Name of created directory", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<string> createdPaths = new List<string>();
            List<string> createdNames = new List<string>();
            bool success = false;

            try
            {
                string basePath = "";
                string dirName = "";

                // GetData returning false covers an unconnected input; writing the empty outputs
                // before returning keeps Success at False instead of leaving outputs unset.
                if (!DA.GetData(0, ref basePath) || string.IsNullOrEmpty(basePath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Path input is empty or null");
                    DA.SetDataList(0, createdPaths);
                    DA.SetData(1, success);
                    DA.SetDataList(2, createdNames);
                    return;
                }

                if (!DA.GetData(1, ref dirName) || string.IsNullOrEmpty(dirName))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Name input is empty or null");
                    DA.SetDataList(0, createdPaths);
                    DA.SetData(1, success);
                    DA.SetDataList(2, createdNames);
                    return;
                }

                // For example, base "C:\Proj" and name "Site" give "C:\Proj\Site"; if the name is
                // itself a rooted path, Path.Combine returns the name alone.
                string fullPath = Path.Combine(basePath, dirName);

                // An existing directory is not an error: creation is skipped and the check below
                // still reports success.
                if (!Directory.Exists(fullPath))
                {
                    Directory.CreateDirectory(fullPath);
                }

                // Confirms the directory is really there before any output claims it, whether it
                // was just made or already existed.
                if (Directory.Exists(fullPath))
                {
                    createdPaths.Add(fullPath);
                    createdNames.Add(dirName);
                    success = true;
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create or verify directory");
                }
            }
            catch (Exception ex)
            {
                // File-system failures such as denied access or invalid characters land here; the
                // lists stay empty because entries are only added after the check passes.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Error creating directory: " + ex.Message);
                success = false;
            }

            DA.SetDataList(0, createdPaths);
            DA.SetData(1, success);
            DA.SetDataList(2, createdNames);
        }

        protected override Bitmap Icon => RalvoNixGhIcon.For("NewDir");
    }
}
