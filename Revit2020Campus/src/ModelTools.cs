/*
 * Handles one request: begin starts a fresh CampusDesign.Project for a job, publish publishes it,
 * and any other name runs as a stage of it.
 */
using System;
using Autodesk.Revit.UI;

namespace Revit2020Campus
{
    // Runs one command on Revit's API thread. Campus commands go to the one CampusDesign.Project.
    public sealed class ModelTools
    {
        private CampusDesign.Project project;

        public object Execute(UIApplication app, Request request)
        {
            if (request.name == "begin")
            {
                object job;
                if (!request.args.TryGetValue("job", out job) || !(job is string)) throw new ArgumentException("begin needs a job.");
                var next = new CampusDesign.Project();
                next.Begin(app, (string)job);
                // Replaces the field only after Begin returns, so a begin that throws leaves the
                // earlier project serving later requests.
                project = next;
                return new { begun = true, job };
            }
            if (project == null) throw new InvalidOperationException("Send begin first.");
            if (request.name == "publish") return project.Publish(app);
            return project.Stage(app, request.name);
        }
    }
}
