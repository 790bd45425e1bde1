/*
 * Adds an action to tuples whose definition is named "Umowa". The action creates or refreshes
 * reminder tasks for invoices and for the end of the contract. Every relation with a DataFaktury
 * feature gets a task linked through its Powiadomienie feature. The contract gets one end task
 * linked through PowiadomienieKoniec. These links make repeated runs update the existing tasks
 * instead of adding new ones. All changes are committed together at the end.
 */
using System;
using Soneta.Business;
using Soneta.Business.UI;
using Soneta.Business.Db;
using Soneta.Core;

using Soneta.Kadry;
using Soneta.Place;
using Soneta.Types;
using System.Diagnostics;

using Soneta.Tools;

[assembly: Worker(typeof(tordeNor.FunkcjaUstawPowiadomieniaDoUmowy), typeof(Soneta.Core.DbTuples.DbTuple))]


namespace tordeNor
{
  public class FunkcjaUstawPowiadomieniaDoUmowy
  {
    #region Context
    [Context]
    public Context Context { get; set; }

    [Context]
    public Soneta.Core.DbTuples.DbTuple Tuple { get; set; }
    #endregion

    #region Akcja
    [Action("Ustaw powiadomienia", Mode = ActionMode.SingleSession, Target = ActionTarget.Menu | ActionTarget.ToolbarWithText, Icon = ActionIcon.DBTASK)]
    public void Funkcja()
    {
      DodajPowiadomienia(Tuple);
    }
    #endregion

    #region Statyczne
    public static void DodajPowiadomienia(Soneta.Core.DbTuples.DbTuple umowa)
    {

      Soneta.Business.Db.BusinessModule bm = Soneta.Business.Db.BusinessModule.GetInstance(umowa.Session);
      TaskDefinition def = null;

      // Takes the first Tuples task definition named PowiadomienieFaktura; when there is none, def
      // stays null and is passed to new tasks as is.
      foreach (TaskDefinition d in bm.TaskDefs.ByTableName["Tuples"])
      {
        Trace.WriteLine("Sprawdzam Taska " + d, "Ustaw powiadomienia");
        if (d.TableName == "Tuples" && d.Name == "PowiadomienieFaktura")
        {
          def = d;
          break;
        }
      }

      using (ITransaction t = umowa.Session.Logout(true))
      {

        foreach (Soneta.Core.DbTuples.DbTupleRel rel in umowa.Relations)
        {
          if (rel.Features["DataFaktury"] != null)
          {
            // Creates a task only for a relation with no Host and no linked task; relations that
            // have a Host but no task are left alone. The new task stores the relation id and the
            // operator of the contract's first change.
            if (rel.Host == null && rel.Features["Powiadomienie"] == null)
            {
              Task task = new Task(umowa, def);
              bm.Tasks.AddRow(task);
              task.Start = (Date)rel.Features["DataFaktury"];
              task.Description.Add("Wystaw fakturę");
              task.Progress = TaskProgress.Green;

              task.Notification = (Date)rel.Features["DataFaktury"];
              rel.Features["Powiadomienie"] = task;

              task.Features["RelId"] = rel.ID;
              task.Operator = umowa.FirstChangeInfo.Operator;
            }
            else if (rel.Features["Powiadomienie"] != null)
            {
              // An existing task is moved to the current invoice date, so a changed DataFaktury
              // shifts both start and notification.
              Task task = (Task)rel.Features["Powiadomienie"];

              task.Start = (Date)rel.Features["DataFaktury"];
              // On update the line is added to Description only when it is not there yet.
              if (!task.Description.Contains("Wystaw fakturę"))
                task.Description.Add("Wystaw fakturę");
              task.Progress = TaskProgress.Green;

              task.Notification = (Date)rel.Features["DataFaktury"];
              task.Operator = umowa.FirstChangeInfo.Operator;
            }
          }
        }

        // A termination date wins. Otherwise the notice comes three months before the end date, so
        // a contract ending in June gives a March notification.
        Date dataPowiadomienia = Date.Empty;
        if (umowa.Fields["DataWypowiedzenia"] != null && (Date)umowa.Fields["DataWypowiedzenia"] != Date.Empty)
        {
          dataPowiadomienia = (Date)umowa.Fields["DataWypowiedzenia"];
        }
        else if (umowa.Fields["DataZakonczenia"] != null && (Date)umowa.Fields["DataZakonczenia"] != Date.Empty)
        {
          dataPowiadomienia = (Date)umowa.Fields["DataZakonczenia"];
          dataPowiadomienia = dataPowiadomienia.AddMonths(-3);

        }

        // With neither date set, no end task is created and an existing one keeps its old dates.
        if (dataPowiadomienia != Date.Empty)
        {
          if (umowa.Features["PowiadomienieKoniec"] == null)
          {
            Task task = new Task(umowa, def);
            bm.Tasks.AddRow(task);
            task.Start = dataPowiadomienia;
            task.Description.Add("Kończąca się umowa");
            task.Progress = TaskProgress.Green;

            task.Notification = dataPowiadomienia;
            umowa.Features["PowiadomienieKoniec"] = task;
          }
          else if (umowa.Features["PowiadomienieKoniec"] != null)
          {
            Task task = (Task)umowa.Features["PowiadomienieKoniec"];

            task.Start = dataPowiadomienia;
            if (!task.Description.Contains("Kończąca się umowa"))
              task.Description.Add("Kończąca się umowa");
            task.Progress = TaskProgress.Green;

            task.Notification = dataPowiadomienia;
          }
        }


        // One commit covers all invoice and end tasks, so an exception before it leaves none of
        // them saved.
        t.CommitUI();
      }
    }

    #endregion

    #region Widocznosc
    /// <summary>
    /// Shows the action only on tuples whose definition is named "Umowa".
    /// </summary>
    public static bool IsVisibleFunkcja(Soneta.Core.DbTuples.DbTuple tuple)
    {
      return tuple.Definicja.Nazwa == "Umowa";
    }

    #endregion
  }
}
