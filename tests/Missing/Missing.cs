namespace Missing { public class Base { } }
