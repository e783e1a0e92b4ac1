/*
 * Label operations on a repository under the caller's SEID: listing within nullable start and end
 * dates, checking that a name exists, fetching one label by name, and creating one from a
 * CreateLabelRequest.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using WebAdmin.WebApi.Models;
using WebAdmin.WebApi.Requests;

namespace WebAdmin.WebApi.Controllers
{
    public interface ILabelsQuery
    {
        IEnumerable<LabelModel> GetAll(
            RepId targetRepId,
            DateTime? start,
            DateTime? end,
            SEID seid);

        bool Exists(RepId repId, string labelName, SEID seid);

        LabelModel GetLabel(
            RepId repId,
            string labelName,
            SEID seid);

        void Create(RepId repId, CreateLabelRequest labelRequest, SEID seid);
    }
}
