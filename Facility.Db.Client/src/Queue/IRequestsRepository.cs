/*
 * Stores serialized requests under long ids; Add returns the id that GetById and Delete take.
 */
using System;
using System.Collections.Generic;

namespace Facility.Db.Client.Queue;

internal interface IRequestsRepository : IDisposable
{
    SerializedRequest GetById(long id);
    IEnumerable<SerializedRequest> GetAll();
    long Add(SerializedRequest request);
    bool Update(SerializedRequest request);
    bool Delete(long id);
}
