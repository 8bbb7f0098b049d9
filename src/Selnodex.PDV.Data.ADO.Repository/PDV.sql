-- The PDV tables that the Setup reads.
CREATE TABLE GaragemParametro (
    Id INT NOT NULL PRIMARY KEY,
    Numero VARCHAR(6) NOT NULL
);

-- Application parameters by name. The Integration Service registers itself under the name
-- 'IntegrationService', with the name of the machine it runs on as the value.
CREATE TABLE AppParametro (
    Id INT NOT NULL PRIMARY KEY,
    Nome VARCHAR(100) NOT NULL,
    Valor VARCHAR(255) NULL
);
