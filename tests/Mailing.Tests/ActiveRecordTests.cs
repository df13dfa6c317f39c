using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace Mailing.Tests
{
    public class ActiveRecordTests
    {
        public class Enquete { public int id; public string email; public string sujet; public string corps; public bool result; }
        public class Employe { public string mat; public string nompre; public string adresse_mail; public int sexe; }

        static ActiveRecord Staff()
        {
            Support.Reset("employe", "reunion", "PresentR", "tab_enquete_sent");
            Support.Sql("maildb", "insert into employe values ('M1','Marie Org','marie@client.example',0),('E1','Anne Sans',null,0),('E2','Paul Sans','',1),('E3','Luc Avec','luc@client.example',1)");
            Support.Sql("maildb", "insert into reunion(nreunion,ordrejour,matdecl) values (7,'Budget','M1')");
            Support.Sql("maildb", "insert into PresentR values (7,'E1'),(7,'E3')");
            return new ActiveRecord();
        }

        static string[] Mats(IEnumerable<Employe> rows) => rows.Select(e => e.mat).ToArray();

        [Fact]
        public void Selects_join_filter_order_group_and_page()
        {
            var ar = Staff();
            ar.Select("e.mat, e.nompre, r.ordrejour").From("employe e").InnerJoin("reunion r", "r.matdecl = e.mat");
            ar.Where("e.sexe", 0);
            ar.Like("e.nompre", "Org");
            Assert.Equal("Budget", ar.Get().ToDataTable().Rows.Cast<System.Data.DataRow>().Single()["ordrejour"]);
            ar.Select("e.mat").From("PresentR p").RightJoin("employe e", "p.mat = e.mat").LeftJoin("reunion r", "r.nreunion = p.nreunion");
            ar.Where("r.ordrejour is null");
            ar.OrderBy("e.mat");
            Assert.Equal(new[] { "E2", "M1" }, Mats(ar.Get().ToList<Employe>()));
            ar.NotIn("mat", "E3", "E1");
            ar.Where("sexe", 1);
            ar.WhereOR("mat", "M1");
            ar.OrderBy("mat");
            Assert.Equal(new[] { "E2", "M1" }, Mats(ar.Get("employe").ToList<Employe>()));
            ar.In("sexe", 0, 1);
            ar.LikeOR("nompre", "Luc", "begin");
            ar.OrderByRandom();
            Assert.Equal(4, ar.Get("employe").ToList<Employe>().Count);
            ar.In("mat", "E1", "M1");
            ar.OrderBy("mat");
            Assert.Equal(new[] { "E1", "M1" }, Mats(ar.Get("employe").ToList<Employe>()));
            ar.Select("sexe, count(*) n").From("employe");
            ar.GroupBy("sexe");
            ar.OrderBy("sexe");
            Assert.Equal(new object[] { 2L, 2L }, ar.Get().ToDataTable().Rows.Cast<System.Data.DataRow>().Select(r => r["n"]));
            ar.OrderBy("mat");
            Assert.Equal(new[] { "E1", "E2" }, Mats(ar.Get("employe", 2).ToList<Employe>()));
            ar.Select("mat").From("employe");
            ar.OrderBy("mat");
            Assert.Equal(new[] { "E2", "E3" }, Mats(ar.Get(2, 3).ToList<Employe>()));
            ar.OrderBy("mat");
            ar.Where("mat", "E1");
            ar.WhereOR("mat <>", "E1");
            Assert.Equal(new[] { "E3", "M1" }, Mats(ar.Get("employe", 3, 4).ToList<Employe>()));
        }

        [Fact]
        public void Reading_fills_rows_and_single_values()
        {
            var ar = Staff();
            ar.Where("mat", "M1");
            var row = ar.Get("employe").ToRow<Employe>();
            Assert.Equal(("Marie Org", "marie@client.example", 0), (row.nompre, row.adresse_mail, row.sexe));
            ar.Fields("mat,nompre");
            ar.Where("mat", "E1");
            var some = ar.Get("employe").ToList<Employe>().Single();
            Assert.Equal(("Anne Sans", null), (some.nompre, some.adresse_mail));
            ar.Where("mat", "E3");
            Assert.Equal("E3", ar.Get("employe").ToSingle());
            ar.Where("mat", "nobody");
            Assert.Null(ar.Get("employe").ToSingle());
        }

        [Fact]
        public void Writing_adds_updates_and_deletes()
        {
            var ar = Staff();
            ar.Add("tab_enquete_sent", new Enquete { email = "a@client.example", sujet = "A" });
            int first = ar.last_id;
            ar.NotFields("sujet");
            ar.Add("tab_enquete_sent", new List<Enquete> { new Enquete { email = "b@client.example", sujet = "B" }, new Enquete { email = "c@client.example", sujet = "C" } });
            ar.NotFields("sujet");
            ar.AddByParameters("tab_enquete_sent", new SqlParameter("email", "d@client.example"), new SqlParameter("sujet", "D"));
            Assert.Equal(first + 3, ar.last_id);
            ar.Where("id", first);
            ar.NotFields("email");
            ar.Update("tab_enquete_sent", new Enquete { email = "x@client.example", sujet = "A2", result = true });
            ar.Where("id", first + 3);
            ar.UpdateByParameters("tab_enquete_sent", new SqlParameter("sujet", "D2"));
            ar.Where("id", first + 1);
            Assert.True(ar.Delete("tab_enquete_sent"));
            ar.Where("id", first + 1);
            Assert.False(ar.Delete("tab_enquete_sent"));
            Assert.Equal(new object[] { "a@client.example A2 True", "c@client.example - False", "d@client.example D2 False" },
                Support.Sql("maildb", "select email + ' ' + isnull(sujet, '-') + ' ' + (case when result = 1 then 'True' else 'False' end) from tab_enquete_sent order by id"));
        }

        [Fact]
        public void Aggregates_count_sum_average_extremes_and_scalar()
        {
            var ar = Staff();
            Assert.Equal(4, ar.Count("employe"));
            Assert.Equal(2, ar.SUM("employe", "sexe"));
            Assert.Equal(0.5, ar.AVG("employe", "sexe"));
            Assert.Equal(1, ar.MAX("employe", "sexe"));
            Assert.Equal(0, ar.MIN("employe", "sexe"));
            ar.Where("sexe", 1);
            Assert.Equal(2, ar.Count("employe"));
            ar.Where("mat", "M1");
            Assert.Equal("Marie Org", ar.Scalar("employe", "nompre"));
            ar.Where("mat", "nobody");
            Assert.Equal("", ar.Scalar("employe", "nompre"));
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            try
            {
                ar.Where("sexe <", 0.5);
                Assert.Equal(2, ar.Count("employe"));
            }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void Query_procedure_and_function()
        {
            var ar = Staff();
            // In fast mode each call closes the connection when its result is read: a closed
            // connection takes no transaction.
            Assert.Equal("Marie Org", ar.Query("select nompre from employe where mat = @mat", new SqlParameter("@mat", "M1")).ToSingle());
            Assert.Throws<InvalidOperationException>(() => ar.BeginTransaction());
            ar.Query("CREATE FUNCTION dbo.twice(@x int) RETURNS int AS BEGIN RETURN @x * 2 END");
            ar.Query("CREATE FUNCTION dbo.answer() RETURNS int AS BEGIN RETURN 42 END");
            Assert.Equal(42, ar.Function("twice", new SqlParameter("x", 21)));
            Assert.Throws<InvalidOperationException>(() => ar.BeginTransaction());
            Assert.Equal(42, ar.Function("answer"));
            Assert.Equal("logo.png", ar.Procedure("usp_get_logo").ToSingle());
            Assert.Throws<InvalidOperationException>(() => ar.BeginTransaction());
            ar.Close();
        }

        [Fact]
        public void Transactions_roll_back_or_commit()
        {
            var ar = Staff();
            ar.Open();
            ar.BeginTransaction();
            ar.Add("tab_enquete_sent", new Enquete { email = "t@client.example" });
            ar.RollBack();
            ar.Close();
            ar = new ActiveRecord();
            ar.Open();
            ar.BeginTransaction();
            ar.Add("tab_enquete_sent", new Enquete { email = "u@client.example" });
            ar.EndTransaction();
            ar.Close();
            Assert.Equal(new object[] { "u@client.example" }, Support.Sql("maildb", "select email from tab_enquete_sent"));
        }
    }
}
