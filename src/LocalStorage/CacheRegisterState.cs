using System.Data.Linq.Mapping;

namespace Brarovo.Front.Api.EfstaAt.LocalStorage
{
    [Table(Name = "CacheRegisterState")]
    internal class CacheRegisterState
    {
        public CacheRegisterState() { }

        [Column(IsPrimaryKey = true, CanBeNull = false, IsDbGenerated = false)]
        public int Session { get; set; }
        
        [Column(CanBeNull = false)]
        public decimal Cache { get; set; }
        
        [Column(CanBeNull = false)]
        public decimal TotalIncome { get; set; }
    }
}
