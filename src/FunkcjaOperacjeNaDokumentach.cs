/*
 * Adds a menu action on registry documents that creates a ToolsDokNumbers object, initialises it
 * with the current context through init, and returns it as the action's result.
 */
using System;
using Soneta.Kasa;
using Soneta.Business;
using Soneta.Types;
using Soneta.Business.UI;
using Soneta.Ksiega;
using Soneta.Core;
using tordeNor.Rozliczenia;
using System.Data.SqlClient;
using Soneta.Handel;
using Soneta.Tools;
using baniGPOS;

[assembly: Worker(typeof(tordeNor.FunkcjaOperacjeNaDokumentach), typeof(DokEwidencji))]

namespace tordeNor
{
    public class FunkcjaOperacjeNaDokumentach
    {
        [Context]
        public Context Cx { get; set; }




        [Action("Operacje na Dokumentach",Priority = 1000,Icon = ActionIcon.Doc,Target = ActionTarget.Menu)]
        public ToolsDokNumbers Funkcja()
        {
            var p = new ToolsDokNumbers();
            p.init(Cx);
            return p;
        }
    }
}
